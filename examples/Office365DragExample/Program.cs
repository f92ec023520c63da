using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TalmeRo.Interop.DataObjects;

// Takes what a browser drag from Office 365 would drop on the program, fetches it to local files, and
// uploads a file to the user's OneDrive folder. The Graph stand-in answers from GRAPH_STANDIN_TENANT.
//   mono Office365DragExample.exe DRAG [FILE-TO-UPLOAD]
// DRAG: a SharePoint/OneDrive link, mail:MESSAGE-ID (mail row) or attachment:ATTACHMENT-ID:NAME.
internal static class Program
{
  private static int Main(string[] args)
  {
    if (args.Length == 0)
    {
      Console.Error.WriteLine("usage: Office365DragExample.exe (LINK | mail:ID | attachment:ID:NAME) [FILE-TO-UPLOAD]");
      return 2;
    }

    var helper = new GraphClientHelper("example-token");
    if (!ZDataObjectMicrosoftOffice365.TryConvert(Drag(args[0]), out var drag))
    {
      Console.Error.WriteLine("Not an Office 365 drag: " + args[0]);
      return 1;
    }

    Console.WriteLine(drag.Format + " dragged by " + drag.GetIdentity());
    if (!helper.TryAccess(drag, 50, true, out var ownerId))
    {
      Console.Error.WriteLine("The item is not in the tenant or not accessible.");
      return 1;
    }

    drag.OwnerId = ownerId;
    drag.AccessToken = "example-token";
    using (var drop = drag.CreateDataObject())
    {
      foreach (var file in (string[])drop.GetData(DataFormats.FileDrop) ?? new string[0])
      {
        Console.WriteLine("local file: " + file);
      }
    }

    if (args.Length > 1)
    {
      using (var content = File.OpenRead(args[1]))
      {
        foreach (var link in helper.Upload(args[1], content, CancellationToken.None).GetAwaiter().GetResult())
        {
          Console.WriteLine("view link: " + link);
        }
      }
    }

    return 0;
  }

  // What the browser puts on the drag: the link as text, or the Chromium custom MIME format with
  // Outlook on the web's JSON.
  private static DataObject Drag(string arg)
  {
    var parts = arg.Split(new[] { ':' }, 3);
    if (parts[0] == "mail" && parts.Length == 2)
    {
      return Chromium("maillistrow", "{\"latestItemIds\":[\"" + parts[1] + "\"],\"userIdentity\":\"user@tenant.com\"}");
    }

    if (parts[0] == "attachment" && parts.Length == 3)
    {
      return Chromium("attachment", "{\"attachmentFiles\":[{\"attachmentItemId\":\"" + parts[1] + "\",\"name\":\"" + parts[2] + "\"}],\"userIdentity\":\"user@tenant.com\"}");
    }

    return new DataObject(DataFormats.Text, arg);
  }

  private static DataObject Chromium(string format, string json)
  {
    var stream = new MemoryStream();
    var writer = new BinaryWriter(stream);
    writer.Write(0);
    writer.Write(1);
    writer.Write(format.Length);
    writer.Write(Encoding.Unicode.GetBytes(format));
    if (format.Length % 2 == 1)
    {
      writer.Write((short)0);
    }

    writer.Write(json.Length);
    writer.Write(Encoding.Unicode.GetBytes(json));
    stream.Position = 0;
    var data = new DataObject();
    data.SetData(ZDataObjectMicrosoftOffice365.ZDataObjectWebFormat.ChromiumDataFormat, stream);
    return data;
  }
}
