/*
 * These tests check how ZDataObjectMicrosoftOffice365.TryConvert recognises Office 365 drags (mail
 * rows, mail attachments and OneDrive links) and how it reads their identity. They also cover how
 * GraphClientHelper.TryAccess and CreateDataObject turn such drags into file drops of downloaded
 * content, and the Upload and SafeFileName helpers. The constructor makes a new tenant folder with
 * mailbox and drive subfolders and points GRAPH_STANDIN_TENANT at it. It then seeds one drive file
 * and one mail, msg1, which has two attachments. Dispose deletes the folder, and the assertions
 * read the files that the Graph calls produce there.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MimeKit;
using Xunit;
using DragType = TalmeRo.Interop.DataObjects.ZDataObjectMicrosoftOffice365.DragType;

namespace TalmeRo.Interop.DataObjects.Tests
{
  // Office 365 drags and transfers, answered by the Graph stand-in (stubs/MicrosoftGraph) from a new
  // tenant folder per test. The tests of this class run one after another (one environment variable).
  public class Office365Tests : IDisposable
  {
    /// <summary>
    /// A text drag starting with this URL counts as a OneDrive file, and the tests expect "user" as
    /// its identity. A sharepoint sites URL gives an empty identity.
    /// </summary>
    private const string Drive = "https://tenant-my.sharepoint.com/personal/user_tenant_com/Documents/";
    private readonly string tenant = Path.Combine(TalmeRo.IO.Temp.TempPath, "tenant" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The random eight-character suffix makes the subject unique, so the name of the downloaded
    /// .eml, which is built from it, can be compared exactly.
    /// </summary>
    private readonly string subject = "Re: offer " + Guid.NewGuid().ToString("N").Substring(0, 8);

    public Office365Tests()
    {
      Directory.CreateDirectory(Path.Combine(tenant, "mailbox"));
      Directory.CreateDirectory(Path.Combine(tenant, "drive"));
      Environment.SetEnvironmentVariable("GRAPH_STANDIN_TENANT", tenant);
      File.WriteAllText(Path.Combine(tenant, "drive", "Übersicht Q1.txt"), "report");
      // msg1 is the id that mail drags name and that the attachment drag's id refers to.
      NewMail(subject).WriteTo(Path.Combine(tenant, "mailbox", "msg1.eml"));
    }

    public void Dispose() => Directory.Delete(tenant, true);

    private static MimeMessage NewMail(string subject)
    {
      var body = new BodyBuilder { TextBody = "Hello" };
      body.Attachments.Add("notes.txt", Encoding.UTF8.GetBytes("attached notes"));
      body.Attachments.Add("list.csv", Encoding.UTF8.GetBytes("a;b"));
      return new MimeMessage(new[] { new MailboxAddress("A", "a@contoso.com") }, new[] { new MailboxAddress("B", "b@contoso.com") }, subject, body.ToMessageBody());
    }

    /// <summary>
    /// Mail-row drag payload: the dragged item ids and the mailbox user identity, of which the
    /// tests expect the part before '@'.
    /// </summary>
    private static string MailJson(string id) => "{\"latestItemIds\":[\"" + id + "\"],\"mailboxInfo\":{\"userIdentity\":\"jane.doe@contoso.com\"}}";

    // Outlook on the web's immutable id of the first attachment of msg1: base64 of "immutable:msg1/0".
    private static string AttachmentJson(string id) => "{\"attachmentFiles\":[{\"attachmentItemId\":\"" + id + "\",\"name\":\"notes.txt\",\"size\":14}],\"userIdentity\":\"jane.doe@contoso.com\"}";

    // The Chromium custom MIME format: sizes, then UTF-16 strings, each length-prefixed and padded to 4 bytes.
    private static DataObject Chromium(string format, string content, int? declaredLength = null)
    {
      var stream = new MemoryStream();
      var writer = new BinaryWriter(stream);
      // Header: two ints, then the format's character count and its UTF-16 bytes.
      writer.Write(0);
      writer.Write(1);
      writer.Write(format.Length);
      writer.Write(Encoding.Unicode.GetBytes(format));
      // Pads the format to a 4-byte boundary. "maillistrow" has 11 chars, which is 22 bytes and
      // needs 2 more; "attachment" has 10 chars, which is 20 bytes, already aligned.
      if (format.Length % 2 == 1) writer.Write((short)0);
      // declaredLength can contradict the real content length. For "{}" (2 chars), both 100 (an
      // overrun) and -1 make TryConvert throw InvalidDataException.
      writer.Write(declaredLength ?? content.Length);
      writer.Write(Encoding.Unicode.GetBytes(content));
      // Rewinds so the reader starts at the header rather than the end.
      stream.Position = 0;
      var data = new DataObject();
      data.SetData(ZDataObjectMicrosoftOffice365.ZDataObjectWebFormat.ChromiumDataFormat, stream);
      return data;
    }

    private static DataObject Drag(string kind, string id)
    {
      switch (kind)
      {
        case "mail": return Chromium("maillistrow", MailJson(id));
        case "attachment": return Chromium("attachment", AttachmentJson(id));
        // Any other kind is a plain-text drive URL with the id as the file name.
        default: return new DataObject(DataFormats.Text, Drive + id);
      }
    }

    [Theory]
    [InlineData("mail", DragType.Email, "jane.doe")]
    [InlineData("attachment", DragType.EmailAttachment, "jane.doe")]
    [InlineData("link", DragType.OneDriveFile, "user")]
    public void DragsAreRecognisedWithTheirIdentity(string kind, DragType type, string identity)
    {
      Assert.True(ZDataObjectMicrosoftOffice365.TryConvert(Drag(kind, "msg1"), out var drag));
      Assert.Equal(type, drag.Format);
      Assert.Equal(identity, drag.GetIdentity());
    }

    [Fact]
    public void OtherDragsAreNotRecognisedAndBadLengthsRejected()
    {
      // Unrelated drags give false rather than an exception; only a malformed length throws.
      Assert.False(ZDataObjectMicrosoftOffice365.TryConvert(new DataObject(DataFormats.Text, "https://example.com/a.txt"), out _));
      Assert.False(ZDataObjectMicrosoftOffice365.TryConvert(Chromium("text/plain", "x"), out _));
      Assert.Throws<InvalidDataException>(() => ZDataObjectMicrosoftOffice365.TryConvert(Chromium("attachment", "{}", 100), out _));
      Assert.Throws<InvalidDataException>(() => ZDataObjectMicrosoftOffice365.TryConvert(Chromium("attachment", "{}", -1), out _));
    }

    [Theory]
    [InlineData(DragType.Email, "{\"userIdentity\":\"a.b@c.com\"}", "a.b")]
    [InlineData(DragType.OneDriveFile, Drive + "a.txt", "user")]
    [InlineData(DragType.OneDriveFile, "https://tenant.sharepoint.com/sites/team/a.txt", "")]
    [InlineData(DragType.Unknown, "{\"userIdentity\":\"a.b@c.com\"}", "")]
    public void IdentityIsTheUserPartOfTheDrag(DragType type, string content, string identity)
    {
      // The result depends on Format: Unknown yields an empty identity even when the content holds
      // a user identity.
      Assert.Equal(identity, new ZDataObjectMicrosoftOffice365 { Format = type, Content = content }.GetIdentity());
    }

    [Theory]
    [InlineData("mail", "msg1", false, null, null)]
    [InlineData("link", "Übersicht Q1.txt", false, "Übersicht Q1", "report")]
    [InlineData("attachment", "aW1tdXRhYmxlOm1zZzEvMA==", false, "notes", "attached notes")]
    [InlineData("attachment", "aW1tdXRhYmxlOm1zZzEvMA==", true, "notes", "attached notes")]
    public void AccessedDragsBecomeFileDropsOfTheDownloadedItem(string kind, string id, bool updateDrag, string nameStart, string content)
    {
      Assert.True(ZDataObjectMicrosoftOffice365.TryConvert(Drag(kind, id), out var drag));
      // When updateDrag is true, TryAccess rewrites drag.Content to include "version":1; otherwise
      // it leaves the content as it was. The identity stays the same either way.
      Assert.True(new GraphClientHelper("token").TryAccess(drag, 10, updateDrag, out var ownerId));
      Assert.Equal(updateDrag, drag.Content.Contains("\"version\":1"));
      Assert.Equal(kind == "link" ? "user" : "jane.doe", drag.GetIdentity());
      // Sets the owner id and token before CreateDataObject, which uses them for the download.
      drag.OwnerId = ownerId;
      drag.AccessToken = "token";
      using (var drop = drag.CreateDataObject())
      {
        var file = drop.SingleFileDrop;
        // Backslashes become slashes so GetFileName also splits paths that use Windows separators.
        var name = Path.GetFileName(file.Replace('\\', '/'));
        // A mail is downloaded once, to a file named after its subject (the subject is new).
        Assert.True(nameStart == null ? name == GraphClientHelper.SanitizeInvalidFileNameChars(subject) + ".eml" : name.StartsWith(nameStart), name);
        // For a mail, content is null, so the .eml text must contain its Subject header.
        Assert.Contains(content ?? "Subject: " + subject, File.ReadAllText(file));
      }
    }

    [Theory]
    [InlineData("mail", "msg2")]
    [InlineData("link", "missing.txt")]
    [InlineData("attachment", "aW1tdXRhYmxlOm1zZzIvMA==")]
    public void DragsOfItemsTheTenantLacksAreNotAccessible(string kind, string id)
    {
      Assert.True(ZDataObjectMicrosoftOffice365.TryConvert(Drag(kind, id), out var drag));
      // msg2, missing.txt and the second attachment id are not in the tenant, so access reports
      // false.
      Assert.False(new GraphClientHelper("token").TryAccess(drag, 10, false, out _));
    }

    [Fact]
    public async Task UploadsGiveViewLinksCreateTheFolderAndCleanUpWeekOldFilesOnce()
    {
      var folder = Path.Combine(tenant, "drive", GraphClientHelper.JalmerixFlag);
      var helper = new GraphClientHelper("token");
      var eml = new MemoryStream();
      NewMail(subject).WriteTo(eml);
      eml.Position = 0;
      // Uploading an .eml gives three links: the mail first, then its two attachments in order.
      var links = (await helper.Upload("/home/u/Offer.eml", eml, CancellationToken.None)).ToArray();
      var names = links.Select(l => Uri.UnescapeDataString(l.Substring(l.LastIndexOf('/') + 1))).ToArray();
      Assert.Equal(3, names.Length);
      // Each stored name gets two random word-character parts, 8 and 3 long, inserted before the
      // extension.
      Assert.Matches(@"^Offer\.\w{8}\.\w{3}\.eml$", names[0]);
      Assert.Matches(@"^notes\.\w{8}\.\w{3}\.txt$", names[1]);
      Assert.Equal("a;b", File.ReadAllText(Path.Combine(folder, names[2])));
      // Every link the backend records is a view link with organization scope.
      Assert.All(File.ReadAllLines(Path.Combine(tenant, "links.txt")), line => Assert.StartsWith("view\torganization\t", line));

      string Old(string name)
      {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, "old");
        // Eight days old lies past the one-week cutoff, so this file is a cleanup candidate.
        File.SetLastWriteTime(path, DateTime.Now.AddDays(-8));
        return path;
      }

      var old = Old("old.txt");
      // The search for week-old files does not depend on how the culture writes dates.
      var culture = CultureInfo.CurrentCulture;
      // de-DE writes dates differently, so cleanup must still find the old file under this
      // culture.
      CultureInfo.CurrentCulture = new CultureInfo("de-DE");
      var text = (await helper.Upload("a b#1.txt", new MemoryStream(Encoding.UTF8.GetBytes("x")), CancellationToken.None)).Single();
      Assert.Matches(@"/a%20b%231\.\w{8}\.\w{3}\.txt$", text);
      // Cleanup runs after Upload returns, so the test polls for up to 50 × 100 ms = 5 s.
      for (var i = 0; i < 50 && File.Exists(old); i++) await Task.Delay(100);
      Assert.False(File.Exists(old));
      // Four files remain: three from the first upload plus the a b#1 file.
      Assert.Equal(4, Directory.GetFiles(folder).Length);
      var old2 = Old("old2.txt");
      // The helper cleans up only once, so old2.txt must still exist after a one-second wait.
      await helper.Upload("c.txt", new MemoryStream(new byte[1]), CancellationToken.None);
      await Task.Delay(1000);
      Assert.True(File.Exists(old2));
      CultureInfo.CurrentCulture = culture;
    }

    [Theory]
    [InlineData("a b#1.pdf", @"^a%20b%231\.\w{8}\.\w{3}\.pdf$")]
    [InlineData("x?y&z=1+2.txt", @"^x%3Fy%26z%3D1%2B2\.\w{8}\.\w{3}\.txt$")]
    public void SafeFileNamesAreUniqueAndEscaped(string name, string pattern)
    {
      // Reserved URL characters are percent-escaped: space as %20, # as %23, ? as %3F, & as %26, =
      // as %3D and + as %2B.
      Assert.Matches(pattern, GraphClientHelper.SafeFileName(name));
    }
  }
}
