/*
 * Wraps WinForms data objects for drag and drop or paste, and turns dropped content into files on
 * disk or into an image. ZDataObject forwards every IDataObject member to Inner and adds a caption
 * and a user notice. Each subclass's static TryNewInstance inspects a dropped ZDataObject and
 * returns a new wrapper, or null when nothing usable was found. The descriptor-based subclasses
 * read file names from FileGroupDescriptorW or FileGroupDescriptor. For each name at index i they
 * then fetch FileContents item i through the OLE view, as IStorage or IStream, and write it under
 * the temp path, adding a numeric suffix to repeated names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TalmeRo.Common;

namespace TalmeRo.Interop.DataObjects
{
  /// <summary>
  /// A dropped or pasted data object: wraps an inner WinForms data object and answers for it,
  /// with a caption and the notice to show the user (e.g. files left out for their size).
  /// </summary>
  public class ZDataObject : System.Windows.Forms.IDataObject, IDisposable
  {
    /// <summary>
    /// Gives a subclass an empty WinForms DataObject to fill.
    /// </summary>
    protected ZDataObject()
      : this(new System.Windows.Forms.DataObject())
    {
    }

    /// <summary>
    /// Stores data under the given format in a new WinForms DataObject and wraps it.
    /// </summary>
    public ZDataObject(string format, object data)
      : this(new System.Windows.Forms.DataObject(format, data))
    {
    }

    /// <summary>
    /// Every constructor ends here, and Inner has only a getter, so the wrapped object is fixed for
    /// the wrapper's lifetime.
    /// </summary>
    private ZDataObject(System.Windows.Forms.IDataObject inner)
    {
      Inner = inner;
    }

    /// <summary>
    /// All the IDataObject members below forward to this object, so the wrapper holds exactly what
    /// Inner holds.
    /// </summary>
    public System.Windows.Forms.IDataObject Inner { get; }

    /// <summary>
    /// FromDataWithCaption sets this; for an image loaded from a dropped file it is the file name
    /// without extension.
    /// </summary>
    public string Caption { get; set; }

    /// <summary>
    /// Message for the user about this drop, or null when there is nothing to tell.
    /// </summary>
    public string InfoNeedsToBeNotified { get; set; }

    /// <summary>
    /// Every subclass in this file overrides this to return true.
    /// </summary>
    public virtual bool SupportsEDocs => false;

    /// <summary>
    /// The dropped file when exactly one file is dropped, otherwise null.
    /// </summary>
    public string SingleFileDrop => GetData(System.Windows.Forms.DataFormats.FileDrop) is string[] files && files.Length == 1 ? files[0] : null;

    /// <summary>
    /// Wraps data: a WinForms data object is used as the inner object as it is, any other object
    /// is stored under its own type's format. autoConvert as in DataObject.SetData: whether the
    /// data may also be read in the formats it converts to.
    /// </summary>
    public static ZDataObject FromData(object data, bool autoConvert)
    {
      Argument.NotNull(data, nameof(data));
      // Any IDataObject, including another ZDataObject, is wrapped as it is rather than copied, so
      // both wrappers then see and change the same data.
      if (data is System.Windows.Forms.IDataObject dataObject)
      {
        return new ZDataObject(dataObject);
      }

      var inner = new System.Windows.Forms.DataObject();
      // The format name is the runtime type's full name; for example, a string is stored under
      // "System.String".
      inner.SetData(data.GetType().FullName, autoConvert, data);
      return new ZDataObject(inner);
    }

    /// <summary>
    /// An image in the Bitmap format with a caption; autoConvert as in FromData.
    /// </summary>
    public static ZDataObject FromDataWithCaption(System.Drawing.Image image, string caption, bool autoConvert)
    {
      Argument.NotNull(image, nameof(image));
      var inner = new System.Windows.Forms.DataObject();
      // The caption is set by the initializer after the constructor runs.
      inner.SetData(System.Windows.Forms.DataFormats.Bitmap, autoConvert, image);
      return new ZDataObject(inner) { Caption = caption };
    }

    /// <summary>
    /// The message followed by one line per file name.
    /// </summary>
    protected static string GetLargeFileNotificationMessage(string message, ArrayList fileNames)
    {
      // Example: message "Too large" with names a.txt and b.pdf gives three lines, "Too large",
      // "a.txt" and "b.pdf". An empty list gives the message alone.
      Argument.NotNull(fileNames, nameof(fileNames));
      var lines = new List<string> { message };
      foreach (var fileName in fileNames)
      {
        // Entries are objects in the ArrayList; Convert.ToString turns a null entry into an empty
        // line.
        lines.Add(Convert.ToString(fileName, System.Globalization.CultureInfo.InvariantCulture));
      }

      return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// True when the data holds a bitmap and no other kind of data (only the bitmap formats).
    /// </summary>
    public bool IsBitmapOnly()
    {
      // Passing false lists only the formats actually stored, not those they could be converted
      // to.
      var formats = GetFormats(false);
      // Array.TrueForAll is true for an empty array, so the length test is what makes an object
      // with no formats return false.
      return formats.Length > 0 && Array.TrueForAll(formats, format =>
        format == System.Windows.Forms.DataFormats.Bitmap
        || format == System.Windows.Forms.DataFormats.Dib
        || format == typeof(System.Drawing.Bitmap).FullName);
    }

    /// <summary>
    /// The OLE (COM) view of the inner data object, for media that only it delivers (IStream,
    /// IStorage); null when the inner object has none.
    /// </summary>
    public System.Runtime.InteropServices.ComTypes.IDataObject GetInnerOleDataObject()
    {
      // A WinForms DataObject implements the COM IDataObject, so the cast returns null only when
      // Inner is some other IDataObject implementation.
      return Inner as System.Runtime.InteropServices.ComTypes.IDataObject;
    }

    public object GetData(string format, bool autoConvert) => Inner.GetData(format, autoConvert);

    public object GetData(string format) => Inner.GetData(format);

    public object GetData(Type format) => Inner.GetData(format);

    public void SetData(string format, bool autoConvert, object data) => Inner.SetData(format, autoConvert, data);

    public void SetData(string format, object data) => Inner.SetData(format, data);

    public void SetData(Type format, object data) => Inner.SetData(format, data);

    public void SetData(object data) => Inner.SetData(data);

    public bool GetDataPresent(string format, bool autoConvert) => Inner.GetDataPresent(format, autoConvert);

    public bool GetDataPresent(string format) => Inner.GetDataPresent(format);

    public bool GetDataPresent(Type format) => Inner.GetDataPresent(format);

    public string[] GetFormats(bool autoConvert) => Inner.GetFormats(autoConvert);

    public string[] GetFormats() => Inner.GetFormats();

    public void Dispose()
    {
      // Standard dispose pattern: the managed work goes through the virtual overload with
      // disposing set to true.
      Dispose(true);
      // Keeps a finalizer, if a subclass declares one, from running after explicit disposal.
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Subclasses that own resources (files, images) release them here. Inner stays readable.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }
  }

  /// <summary>
  /// Shared base for drops that describe their files in a file group descriptor; the constructor
  /// hands the paths of the files already written to the base class.
  /// </summary>
  internal abstract class ZDataObjectWithFileDescriptor : ZAutoDeleteFileDropDataObject
  {
    /// <summary>
    /// The descriptor starts with a 4-byte item count. The file name sits 72 bytes into each record
    /// and holds 260 characters. That makes a record 72 + 260 = 332 bytes in ANSI and 72 + 2 × 260
    /// = 592 bytes in UTF-16.
    /// </summary>
    internal const int NumberOfItemsSize = 4;

    internal const int GroupDescFileNameOffset = 72;

    internal const int FileNameLength = 260;

    internal const int SingleByteGroupDescriptorStructLength = 332;

    internal const int MultiByteGroupDescriptorStructLength = 592;

    protected ZDataObjectWithFileDescriptor(string[] dataFiles)
      : base(dataFiles, true)
    {
    }

    public override bool SupportsEDocs => true;

    protected static string[] ReadFileGroupDescriptorFileNames(System.Windows.Forms.IDataObject data, out System.Text.Encoding encoder)
    {
      // The Unicode descriptor is tried first; the ASCII one is read only when that gives no
      // names. The encoder out value reports which one produced the result. When neither format is
      // present, the result is empty and the encoder is ASCII.
      Argument.NotNull(data, "data");
      encoder = System.Text.Encoding.Unicode;
      var fileNames = GetFileNames(data, "FileGroupDescriptorW", encoder, MultiByteGroupDescriptorStructLength);
      if (fileNames.Length == 0)
      {
        encoder = System.Text.Encoding.ASCII;
        fileNames = GetFileNames(data, "FileGroupDescriptor", encoder, SingleByteGroupDescriptorStructLength);
      }

      return fileNames;
    }

    private static string[] GetFileNames(System.Windows.Forms.IDataObject data, string dataType, System.Text.Encoding encoder, int structLength)
    {
      Argument.NotNull(data, "data");
      Argument.NotNull(encoder, "encoder");
      var list = new List<string>();
      var buffer = new byte[structLength];
      // A missing format returns null from GetData, which leaves the result empty.
      var fileGroupDescriptor = (System.IO.MemoryStream)data.GetData(dataType, false);
      if (fileGroupDescriptor != null)
      {
        try
        {
          // Skips the count field. The loop never uses the count: it stops at the first short
          // record or empty name.
          fileGroupDescriptor.Position = NumberOfItemsSize;

          while (true)
          {
            var filename = "";
            // A short read, meaning fewer bytes left than one record, leaves filename empty and
            // ends the loop.
            if (fileGroupDescriptor.Read(buffer, 0, buffer.Length) == buffer.Length)
            {
              // In the Unicode case this decodes bytes 72 to 591, which is 520 bytes or 260
              // characters. The name is then cut at its first NUL.
              filename = encoder.GetString(buffer, GroupDescFileNameOffset, structLength - GroupDescFileNameOffset);
              var index = filename.IndexOf('\x0000');
              if (index >= 0)
              {
                filename = filename.Substring(0, index);
              }
            }

            if (filename.Length == 0)
            {
              break;
            }

            list.Add(filename);
          }
        }
        finally
        {
          // Closing in finally releases the stream even when decoding throws.
          fileGroupDescriptor.Close();
        }
      }

      return list.ToArray();
    }
  }

  internal class ZDataObjectWithImageFile : ZDataObject
  {
    /// <summary>
    /// A dropped file becomes an image only when its extension matches one of these, ignoring case;
    /// for example, PHOTO.JPG matches .jpg.
    /// </summary>
    protected static readonly string[] ValidImageExtensions = { ".bmp", ".gif", ".jpg", ".ico", ".jpeg" };

    /// <summary>
    /// On success, returns a plain ZDataObject built by FromDataWithCaption, holding the image in
    /// the Bitmap format, rather than an instance of this class. Otherwise returns null.
    /// </summary>
    public static ZDataObject TryNewInstance(ZDataObject data)
    {
      Argument.NotNull(data, "data");
      ZDataObject image = null;
      var imageFromFile = TryNewImage(data, out var caption);
      if (imageFromFile != null)
      {
        image = FromDataWithCaption(imageFromFile, caption, false);
      }

      return image;
    }

    public override bool SupportsEDocs => true;

    protected static System.Drawing.Image TryNewImage(ZDataObject data, out string caption)
    {
      Argument.NotNull(data, "data");
      System.Drawing.Image image = null;
      caption = "";
      // Each read of SingleFileDrop calls GetData on the dropped object again.
      if (data.SingleFileDrop != null)
      {
        var fi = new System.IO.FileInfo(data.SingleFileDrop);
        if (Array.Exists(ValidImageExtensions, extension => string.Equals(extension, fi.Extension, StringComparison.OrdinalIgnoreCase)) && fi.Name.Length - fi.Extension.Length >= 0)
        {
          try
          {
            // The caption is assigned before loading, so a failed load still returns the caption
            // together with a null image.
            caption = System.IO.Path.GetFileNameWithoutExtension(fi.Name);
            // Image.FromFile keeps the file open until the image is disposed.
            image = System.Drawing.Image.FromFile(fi.FullName);
          }
          catch (Exception ex) when (!ex.IsCriticalException())
          {
          }
        }
      }

      return image;
    }
  }

  internal class ZDataObjectWithIStorageFileContents : ZDataObjectWithFileDescriptor
  {
    /// <summary>
    /// WriteStorageToFile combines these flags as 0x1000 | 0x10 | 0x2 = 0x1012, which creates or
    /// overwrites the file with exclusive read-write access.
    /// </summary>
    protected const int S_OK = 0;

    protected const int STGM_READWRITE = 0x2;

    protected const int STGM_CREATE = 0x1000;

    protected const int STGM_SHARE_EXCLUSIVE = 0x10;

    protected ZDataObjectWithIStorageFileContents(string[] dataFiles)
      : base(dataFiles)
    {
    }

    public static ZDataObject TryNewInstance(ZDataObject data)
    {
      Argument.NotNull(data, "data");
      ZDataObject dataObject = null;
      // The encoding is kept only so the error message below can name it.
      var descriptorFileNames = ReadFileGroupDescriptorFileNames(data, out var encode);
      var dataFiles = new ArrayList();
      for (var i = 0; i < descriptorFileNames.Length; i++)
      {
        var nextDescriptorFile = descriptorFileNames[i];
        string ext;
        // This try sits outside the per-file try below. A name that GetExtension rejects therefore
        // ends the whole call, with every name and the encoding in the message, instead of
        // skipping one file.
        try
        {
          ext = System.IO.Path.GetExtension(nextDescriptorFile);
        }
        catch (ArgumentException inner)
        {
          throw new ArgumentException(
              string.Format(
                  System.Globalization.CultureInfo.InvariantCulture, 
                  "nextDescriptorFile: {0}, descriptorFileNames: {1}, Encoding: {2}",
                  nextDescriptorFile, string.Join(",", descriptorFileNames), encode.GetType().FullName), inner);
        }

        var nonExtensionPart = System.IO.Path.GetFileNameWithoutExtension(nextDescriptorFile);
        try
        {
          var path = TalmeRo.IO.Temp.TempPath;
          var outputFile = TempFileHelper.SafePath(path, nextDescriptorFile);
          // Repeated names get suffixes starting at 2, so a second "a.doc" is named with suffix 2
          // and a third with 3. Only files already written are in dataFiles, so only those count
          // as taken.
          var suffixNumber = 2;
          while (dataFiles.Contains(outputFile))
          {
            var fileNameWithNumericSuffix = TempFileHelper.GetNameWithNumericSuffix(nonExtensionPart, ext, suffixNumber, outputFile.Length);
            outputFile = System.IO.Path.Combine(path, fileNameWithNumericSuffix);
            suffixNumber++;
          }

          // i is passed as lindex so that descriptor entry i is paired with FileContents item i.
          if (WriteFileContentsFromIStorage(data, outputFile, i))
          {
            dataFiles.Add(outputFile);
          }
        }
        catch (System.Runtime.InteropServices.COMException)
        {
        }
        catch (System.IO.IOException)
        {
        }
        catch (ArgumentException)
        {
        }
      }

      // When no file was written, the result stays null.
      if (dataFiles.Count > 0)
      {
        dataObject = new ZDataObjectWithIStorageFileContents((string[])dataFiles.ToArray(typeof(string)));
      }

      return dataObject;
    }

    public override bool SupportsEDocs => true;

    protected static bool WriteFileContentsFromIStorage(ZDataObject data, string fileName, int lindex)
    {
      Argument.NotNull(data, "data");
      // Requests FileContents item lindex with an IStorage medium and no target device.
      var format = System.Windows.Forms.DataFormats.GetFormat("FileContents");
      var formatEtc = new System.Runtime.InteropServices.ComTypes.FORMATETC();
      formatEtc.cfFormat = (short)format.Id;
      formatEtc.dwAspect = System.Runtime.InteropServices.ComTypes.DVASPECT.DVASPECT_CONTENT;
      formatEtc.lindex = lindex;
      formatEtc.ptd = IntPtr.Zero;
      formatEtc.tymed = System.Runtime.InteropServices.ComTypes.TYMED.TYMED_ISTORAGE;
      var result = false;
      var innerOleDataObject = data.GetInnerOleDataObject();
      if (innerOleDataObject != null)
      {
        // The out medium's unionmember holds the storage's IUnknown pointer.
        innerOleDataObject.GetData(ref formatEtc, out System.Runtime.InteropServices.ComTypes.STGMEDIUM medium);
        if (System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(medium.unionmember) is UnsafeNativeMethods.IStorage iStorage)
        {
          try
          {
            result = WriteStorageToFile(fileName, iStorage);
          }
          finally
          {
            // Released in finally so the COM references are freed even when writing fails: the
            // wrapper's, then the medium's own unless the source releases it (pUnkForRelease).
            System.Runtime.InteropServices.Marshal.ReleaseComObject(iStorage);
            if (medium.pUnkForRelease == null)
            {
              System.Runtime.InteropServices.Marshal.Release(medium.unionmember);
            }
          }
        }
      }

      return result;
    }

    /// <summary>
    /// STGM_CREATE replaces any existing file at fileName. CopyTo with no exclusions copies the
    /// whole storage, and Commit(0) saves it before the storage is released.
    /// </summary>
    public static bool WriteStorageToFile(string fileName, UnsafeNativeMethods.IStorage oleStorage)
    {
      Argument.NotNull(oleStorage, "oleStorage");
      var result = false;
      // A failing HRESULT becomes a COMException, which TryNewInstance swallows for that file.
      var hr = UnsafeNativeMethods.StgCreateDocfileContractChecked(fileName, STGM_CREATE | STGM_SHARE_EXCLUSIVE | STGM_READWRITE, 0, out var ppstgOpen);
      if (hr == S_OK)
      {
        try
        {
          oleStorage.CopyTo(0, null, IntPtr.Zero, ppstgOpen);
          ppstgOpen.Commit(0);
          result = true;
        }
        finally
        {
          System.Runtime.InteropServices.Marshal.ReleaseComObject(ppstgOpen);
        }
      }
      else
      {
        throw new System.Runtime.InteropServices.COMException(hr.ToString(), hr);
      }

      return result;
    }
  }

  internal class ZDataObjectWithIStreamFileContents : ZDataObjectWithFileDescriptor
  {
    protected ZDataObjectWithIStreamFileContents(string[] dataFiles)
      : base(dataFiles)
    {
    }

    /// <summary>
    /// A negative maximumLimitSizeInMB turns the size limit off; see
    /// IsSmallerThanMaximumLimitSizeInMB.
    /// </summary>
    public static ZDataObject TryNewInstance(ZDataObject data, int maximumLimitSizeInMB, string notificationMessage)
    {
      Argument.NotNull(data, "data");
      ZDataObject dataObject = null;
      var dataFiles = new ArrayList();
      var descriptorFileNames = ReadFileGroupDescriptorFileNames(data, out _);
      var largeFileNames = new ArrayList();
      for (var i = 0; i < descriptorFileNames.Length; i++)
      {
        var fileName = descriptorFileNames[i];
        try
        {
          // The first attempt writes directly into the temp path, with i as the FileContents
          // index.
          WriteToStreamAndAddToDataFiles(data, dataFiles, largeFileNames, i, TalmeRo.IO.Temp.TempPath, fileName, maximumLimitSizeInMB, WriteFileContentsFromIStream);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
        }
        catch (System.IO.IOException)
        {
        }
        catch (ArgumentException)
        {
        }
        catch (UnauthorizedAccessException)
        {
          try
          {
            var path = Guid.NewGuid().ToString().Replace("-", "");
            var basePath = System.IO.Path.Combine(TalmeRo.IO.Temp.TempPath, path);
            System.IO.Directory.CreateDirectory(basePath);
            WriteToStreamAndAddToDataFiles(data, dataFiles, largeFileNames, i, basePath, fileName, maximumLimitSizeInMB, WriteFileContentsFromIStream);
          }
          catch (System.Runtime.InteropServices.COMException)
          {
          }
          catch (System.IO.IOException)
          {
          }
          catch (ArgumentException)
          {
          }
        }
      }

      // A result is built even when every file was too large, so the notice still reaches the user
      // through an object with no files.
      if (dataFiles.Count > 0 || largeFileNames.Count > 0)
      {
        // The notice is set only when at least one file was left out.
        var infoNeedsToBeNotified = largeFileNames.Count > 0 ? GetLargeFileNotificationMessage(notificationMessage, largeFileNames) : null;
        dataObject = new ZDataObjectWithIStreamFileContents((string[])dataFiles.ToArray(typeof(string)))
        {
          InfoNeedsToBeNotified = infoNeedsToBeNotified
        };
      }

      return dataObject;
    }

    /// <summary>
    /// The writer is passed in as a delegate; this method only picks a free output path and records
    /// the file if the writer returns true.
    /// </summary>
    internal static void WriteToStreamAndAddToDataFiles(ZDataObject data, ArrayList dataFiles, ArrayList largeFileNames, int i, string basePath, string filename, int maximumLimitSizeInMB, Func<ZDataObject, ArrayList, string, string, int, int, bool> writeFileContentsMethod)
    {
      Argument.NotNull(basePath, "basePath");
      Argument.NotNull(filename, "filename");
      Argument.NotNull(data, "data");
      Argument.NotNull(dataFiles, "dataFiles");
      var outputFile = TempFileHelper.SafePath(basePath, filename);
      var suffixNumber = 2;
      while (dataFiles.Contains(outputFile))
      {
        // The suffix is built from the descriptor name's own base name and extension, not from the
        // adjusted path.
        var fileNameWithNumericSuffix = TempFileHelper.GetNameWithNumericSuffix(System.IO.Path.GetFileNameWithoutExtension(filename), System.IO.Path.GetExtension(filename), suffixNumber, outputFile.Length);
        outputFile = System.IO.Path.Combine(basePath, fileNameWithNumericSuffix);
        suffixNumber++;
      }

      if (writeFileContentsMethod(data, largeFileNames, outputFile, filename, i, maximumLimitSizeInMB))
      {
        dataFiles.Add(outputFile);
      }
    }

    public override bool SupportsEDocs => true;

    protected static bool WriteFileContentsFromIStream(ZDataObject data, ArrayList largeFileNames, string filePath, string fileName, int lindex, int maximumLimitSizeInMB)
    {
      Argument.NotNull(data, "data");
      var format = System.Windows.Forms.DataFormats.GetFormat("FileContents");
      var formatEtc = new System.Runtime.InteropServices.ComTypes.FORMATETC();
      formatEtc.cfFormat = (short)format.Id;
      formatEtc.dwAspect = System.Runtime.InteropServices.ComTypes.DVASPECT.DVASPECT_CONTENT;
      formatEtc.lindex = lindex;
      formatEtc.ptd = IntPtr.Zero;
      // Same request as the IStorage case, but asking for an IStream medium.
      formatEtc.tymed = System.Runtime.InteropServices.ComTypes.TYMED.TYMED_ISTREAM;
      var result = false;
      var innerOleDataObject = data.GetInnerOleDataObject();
      if (innerOleDataObject != null)
      {
        innerOleDataObject.GetData(ref formatEtc, out System.Runtime.InteropServices.ComTypes.STGMEDIUM medium);
        if (System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(medium.unionmember) is System.Runtime.InteropServices.ComTypes.IStream iStream)
        {
          try
          {
            result = WriteStreamToFile(filePath, fileName, iStream, largeFileNames, maximumLimitSizeInMB);
          }
          finally
          {
            // Released in finally so the COM references are freed even when writing fails: the
            // wrapper's, then the medium's own unless the source releases it (pUnkForRelease).
            System.Runtime.InteropServices.Marshal.ReleaseComObject(iStream);
            if (medium.pUnkForRelease == null)
            {
              System.Runtime.InteropServices.Marshal.Release(medium.unionmember);
            }
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Example: a limit of 10 allows up to 10 × 1024 × 1024 = 10,485,760 bytes, and one byte more
    /// fails. A limit of 0 allows only empty files. The long factors keep large limits such as 4096
    /// from overflowing int.
    /// </summary>
    protected static bool IsSmallerThanMaximumLimitSizeInMB(long size, int maximumLimitSizeInMB)
    {
      return maximumLimitSizeInMB < 0 || size <= maximumLimitSizeInMB * 1024L * 1024L;
    }

    protected static bool WriteStreamToFile(string filePath, string fileName, System.Runtime.InteropServices.ComTypes.IStream oleStream, ArrayList largeFileNames, int maximumLimitSizeInMB)
    {
      Argument.NotNull(oleStream, "oleStream");
      // The result stays true unless the file turns out to be over the limit.
      bool result = true;
      var buffer = new byte[4096];
      try
      {
        // FileMode.Create truncates any existing file at filePath.
        using (var fileStream = System.IO.File.Open(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
        {
          uint bytesRead = 0;
          // IStream.Read reports its byte count through this unmanaged slot, which is zeroed first
          // and read back as a uint.
          var ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
          try
          {
            var pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
            System.Runtime.InteropServices.Marshal.StructureToPtr(bytesRead, ptr, true);
            try
            {
              oleStream.Stat(out pstatstg, 0);
              long remaining = pstatstg.cbSize;
              // The stated size is checked before any reading. A file over the limit is recorded
              // under its descriptor name and nothing is copied.
              if (IsSmallerThanMaximumLimitSizeInMB(remaining, maximumLimitSizeInMB))
              {
                while (remaining > 0)
                {
                  // Never asks for more than what remains; a 10,000-byte stream is read as 4096,
                  // 4096 and 1808 bytes.
                  oleStream.Read(buffer, remaining < buffer.Length ? (int)remaining : buffer.Length, ptr);
                  bytesRead = (uint)System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, typeof(uint));
                  // A stream that ends before the size it stated reads nothing more.
                  if (bytesRead == 0)
                  {
                    break;
                  }

                  fileStream.Write(buffer, 0, (int)bytesRead);
                  remaining -= bytesRead;
                }
              }
              else
              {
                largeFileNames.Add(fileName);
                result = false;
              }
            }
            catch (NotImplementedException)
            {
              var totalRead = 0L;
              while (true)
              {
                oleStream.Read(buffer, buffer.Length, ptr);
                bytesRead = (uint)System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, typeof(uint));
                totalRead += bytesRead;
                if (!IsSmallerThanMaximumLimitSizeInMB(totalRead, maximumLimitSizeInMB))
                {
                  largeFileNames.Add(fileName);
                  result = false;
                  break;
                }

                if (bytesRead == 0)
                {
                  break;
                }

                fileStream.Write(buffer, 0, (int)bytesRead);
              }
            }
          }
          finally
          {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
          }
        }

        // This runs after the using block has closed the file, so a partly written or empty file
        // for an oversized entry can be deleted.
        if (!result && System.IO.File.Exists(filePath))
        {
          System.IO.File.Delete(filePath);
        }
      }
      catch (NotSupportedException ex)
      {
        throw new NotSupportedException($"Invalid Path: {filePath}", ex);
      }

      return result;
    }
  }

  /// <summary>
  /// Pairs an image file path with its caption. The path is fixed once constructed, but the caption
  /// can be changed.
  /// </summary>
  public class EmbeddedRtfImageFileInfo
  {
    public readonly string filePath;

    public string fileCaption;

    public EmbeddedRtfImageFileInfo(string filePath, string fileCaption)
    {
      this.filePath = filePath;
      this.fileCaption = fileCaption;
    }
  }
}
