using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;
using System.Threading;
using TalmeRo.IO;

namespace TalmeRo.Interop.DataObjects
{
  public class ZAutoDeleteFileDropDataObject : ZDataObject
  {
    /// <summary>
    /// With autoDelete set, the dropped files are deleted when the object is disposed.
    /// </summary>
    public ZAutoDeleteFileDropDataObject(string file, bool autoDelete) : base(DataFormats.FileDrop, new[] { file })
    {
      AutoDelete = autoDelete;
    }

    public ZAutoDeleteFileDropDataObject(string[] files, bool autoDelete) : base(DataFormats.FileDrop, files)
    {
      AutoDelete = autoDelete;
    }

    protected override void Dispose(bool disposing)
    {
      // The base object is disposed first, but Inner is still read afterwards to get the file
      // list.
      base.Dispose(disposing);

      if (disposing && AutoDelete)
      {
        string[] files = (string[])Inner.GetData(DataFormats.FileDrop);
        if (files != null)
        {
          foreach (string file in files)
          {
            if (File.Exists(file))
            {
              try
              {
                File.Delete(file);

                // Check to see if we should attempt to delete the temp directory that was presusambly created
                // just to temporarily house this temp file
                // (i.e. the file isn't actually in the temp directory)
                string dirName = Path.GetDirectoryName(file).ToLower();
                string tempPath = Temp.TempPath.ToLower();
                if (!dirName.Equals(tempPath)  // Don't delete the actual temp directory
                    && dirName.Contains(tempPath)
                    && Directory.GetFiles(dirName).Length == 0)
                {
                  try
                  {
                    Directory.Delete(dirName);
                  }
                  catch (IOException)
                  {
                    // Ignore... this isn't a serious issue
                  }
                }
              }
              catch (SystemException ex) when (ex is IOException || ex is UnauthorizedAccessException)
              {
                // A locked file gets one retry after a 5 second wait on the disposing thread. A
                // second failure leaves the file in place.
                Thread.Sleep(5000);
                try { File.Delete(file); }
                catch (SystemException retryEx) when (retryEx is IOException || retryEx is UnauthorizedAccessException) { }
              }
            }
          }
        }
      }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool AutoDelete { get; set; }
  }
}
