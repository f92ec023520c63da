/*
 * Connects to Microsoft Graph with one access token and moves Office 365 content between the cloud
 * and local files. The download methods fetch a message as MIME, a shared drive file or a message
 * attachment, and pass the bytes to TempFileHelper, which returns the temp path. TryAccess checks
 * whether the signed-in user can reach a dragged item and reports an owning id. For attachments it
 * does this by scanning recent messages, and it can rewrite the data object's JSON. Upload first
 * makes sure the JalmerixFlag folder exists, starting a one-time background purge of old items
 * when it already does. It then PUTs each file into that folder and returns organization-scoped
 * view links.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TalmeRo.Shared;
using GraphDriveItem = Microsoft.Graph.DriveItem;
using GraphSearchRequestObject = Microsoft.Graph.SearchRequestObject;
using GraphSearchEntityType = Microsoft.Graph.EntityType;
using Microsoft.Graph;
using MimeKit;

namespace TalmeRo.Interop.DataObjects
{
  /// <summary>
  /// Wraps one Graph client for the signed-in user: downloads dragged Office 365 items to temp
  /// files and uploads local files to the JalmerixFlag drive folder.
  /// </summary>
  public sealed class GraphClientHelper
  {
    /// <summary>
    /// Every request in this class goes through this client. When the helper is built from a token,
    /// helpers given the same token share one client through DefaultGraphClientProvider.
    /// </summary>
    private readonly GraphServiceClient client;

    /// <summary>
    /// Name of the folder under the drive root that uploads go into. It is also the path prefix
    /// used by UploadToCloudAsync.
    /// </summary>
    public const string JalmerixFlag = "AldaLio-O365";

    /// <summary>
    /// Takes the cached client for this token, so two helpers built with the same token share one
    /// GraphServiceClient.
    /// </summary>
    public GraphClientHelper(string accessToken) : this(DefaultGraphClientProvider.Instance.Get(accessToken)) { }

    public GraphClientHelper(GraphServiceClient client) => this.client = client;

    /// <summary>
    /// The token is captured once, and every request this client sends carries it as a bearer
    /// header; nothing here replaces it later.
    /// </summary>
    private static GraphServiceClient Create(string accessToken) => new GraphServiceClient(new DelegateAuthenticationProvider(
        requestMessage =>
        {
          requestMessage.Headers.Authorization = new AuthenticationHeaderValue("bearer", accessToken);
          return Task.CompletedTask;
        }));


    /// <summary>
    /// Makes two Graph calls per message: first only the subject, for the file name, then the raw
    /// MIME through the $value segment. The result is a one-element list holding the .eml temp
    /// path.
    /// </summary>
    public async Task<IEnumerable<string>> DownloadMail(string msgId)
    {
      // Escaping twice encodes reserved characters doubly, e.g. '/' becomes %2F and then %252F.
      var escapedMsgId = Uri.EscapeDataString(Uri.EscapeDataString(msgId));

      var subject = (await client.Me.Messages[escapedMsgId].Request().Select(m =>
          new
          {
            m.Subject
          }).GetAsync()).Subject;

      var mimeContent = await (await new MessageRequestBuilder(client.Me.Messages[escapedMsgId].AppendSegmentToRequestUrl("$value"), client)
          .Request().GetResponseAsync()).Content.ReadAsStringAsync();

      return new List<string>
      {
        TempFileHelper.SaveAsTempFile(TempFileHelper.GetTempFile(SanitizeInvalidFileNameChars(subject) + ".eml"), mimeContent)
      };
    }

    /// <summary>
    /// Builds a regex character class from the platform's invalid file-name characters and replaces
    /// each match with '-'; on Windows "Re: plan?" becomes "Re- plan-".
    /// </summary>
    internal static string SanitizeInvalidFileNameChars(string invalidFileName)
    {
      var invalidChars = string.Join("", Path.GetInvalidFileNameChars());
      var invalidCharsRegex = new Regex("[" + Regex.Escape(invalidChars) + "]");

      return invalidCharsRegex.Replace(invalidFileName, "-");
    }

    /// <summary>
    /// content is a sharing URL. Its last path segment, unescaped, names the file
    /// (".../My%20Doc.docx" gives "My Doc.docx"), while the whole URL is encoded into a shares
    /// token to fetch the bytes.
    /// </summary>
    public async Task<string> DownloadFile(string content)
    {
      var fileName = Uri.UnescapeDataString(Path.GetFileName(content));
      var file = await client.Shares[GetEncodedUrl(content)]
          .DriveItem.Content
          .Request()
          .GetAsync(CancellationToken.None, HttpCompletionOption.ResponseContentRead);

      // SaveAsTempFile puts the name into the temp directory itself and adds a [n] suffix if that
      // name is taken.
      return TempFileHelper.SaveAsTempFile(fileName, file);
    }

    /// <summary>
    /// Translates the attachment id to the immutable format and accepts a match on either form
    /// among the message's attachments. Returns null when the message has no attachments.
    /// </summary>
    public async Task<string> DownloadAttachmentAsync(string messageId, AttachmentFile attachment)
    {
      var attachmentId = GetValidAttachmentId(attachment.AttachmentItemId);
      var convertIdsResults = await client.Me.TranslateExchangeIds(
          new List<string> { attachmentId },
          ExchangeIdFormat.RestId,
          ExchangeIdFormat.RestImmutableEntryId)
          .Request()
          .PostAsync();
      var translatedAttachmentId = convertIdsResults?.FirstOrDefault()?.TargetId;
      var message = await client.Me.Messages[messageId]
          .Request()
          .Select("id")
          .Expand("attachments($select=id)")
          .GetAsync();

      if (message == null || message.Attachments == null || message.Attachments.Count == 0)
      {
        return null;
      }

      var matchingAttachment = message.Attachments.FirstOrDefault(a =>
          a?.Id == attachmentId || a?.Id == translatedAttachmentId);
      // Nor is there a file path when none of its attachments is the dragged one.
      if (matchingAttachment == null)
      {
        return null;
      }

      var response = await new AttachmentRequestBuilder(
              client.Me.Messages[messageId].Attachments[matchingAttachment.Id].AppendSegmentToRequestUrl("$value"), client)
          .Request()
          .GetResponseAsync();

      // EnsureSuccessStatusCode makes a failed download throw HttpRequestException rather than
      // writing an error body to disk.
      var stream = await response.ToHttpResponseMessage().EnsureSuccessStatusCode().Content.ReadAsStreamAsync();
      return TempFileHelper.SaveAsTempFile(TempFileHelper.GetTempFile(attachment.Name), stream);
    }

    /// <summary>
    /// Unlike DownloadAttachmentAsync, this does no translation or lookup: AttachmentItemId is used
    /// directly as the attachment key under messageId.
    /// </summary>
    public async Task<string> DownloadAttachmentByTranslatedAttachmentIdAsync(string messageId, AttachmentFile attachment)
    {
      var response = await new AttachmentRequestBuilder(
              client.Me.Messages[messageId].Attachments[attachment.AttachmentItemId].AppendSegmentToRequestUrl("$value"), client)
          .Request()
          .GetResponseAsync();

      var stream = await response.ToHttpResponseMessage().EnsureSuccessStatusCode().Content.ReadAsStreamAsync();
      return TempFileHelper.SaveAsTempFile(TempFileHelper.GetTempFile(attachment.Name), stream);
    }

    /// <summary>
    /// Graph error codes that TryAccess and TryGetJalmerixFlagItemAsync turn into false or null;
    /// any other ServiceException propagates.
    /// </summary>
    private static readonly string[] expectedServiceException = { "invalidRequest", "accessDenied", "itemNotFound", "ErrorInvalidMailboxItemId" };
    /// <summary>
    /// Blocks synchronously on the Graph calls. ownerId is the raw email id for Email, the drive
    /// item id for OneDriveFile and the containing message id for EmailAttachment. It stays null
    /// for an unknown format or when an expected error code is caught before it is set.
    /// </summary>
    public bool TryAccess(ZDataObjectMicrosoftOffice365 dataObject, int attachmentEmailFetchLimit, bool isServerNewVersionAndNeedUpdateDataObject, out string ownerId)
    {
      ownerId = null;
      try
      {
        switch (dataObject.Format)
        {
          case ZDataObjectMicrosoftOffice365.DragType.Email:
            {
              var emailDataObject = EmailDataObject.Parse(dataObject.Content);
              // Only the last entry of LatestItemIds is checked.
              var id = emailDataObject?.LatestItemIds?.LastOrDefault();
              if (id != null)
              {
                var escapedId = Uri.EscapeDataString(Uri.EscapeDataString(id));
                var message = client.Me.Messages[escapedId].Request().GetAsync().GetAwaiter().GetResult();
                ownerId = id;
                return message != null;
              }
              else
              {
                return false;
              }
            }
          case ZDataObjectMicrosoftOffice365.DragType.OneDriveFile:
            {
              // The shares endpoint resolves the sharing URL, so access is tested by fetching the
              // item's metadata only.
              var item = client.Shares[GetEncodedUrl(dataObject.Content)].Request().GetAsync().GetAwaiter().GetResult();
              ownerId = item.Id;
              return item != null;
            }
          case ZDataObjectMicrosoftOffice365.DragType.EmailAttachment:
            {
              ownerId = GetMessageIdAndTryToUpdateContent(dataObject, attachmentEmailFetchLimit, isServerNewVersionAndNeedUpdateDataObject).GetAwaiter().GetResult();
              return ownerId != null;
            }
          default:
            return false;
        }
      }
      catch (ServiceException se) when (expectedServiceException.Contains(se.Error.Code))
      {
        return false;
      }
    }

    /// <summary>
    /// Finds which of the user's newest attachmentEmailFetchLimit messages holds the attachment,
    /// matching its id in either original or translated form. Returns null when the limit is not
    /// positive, the attachment or its id is missing, translation returns nothing, or no message
    /// matches.
    /// </summary>
    private async Task<string> GetMessageIdAndTryToUpdateContent(ZDataObjectMicrosoftOffice365 dataObject, int attachmentEmailFetchLimit, bool isServerNewVersionAndNeedUpdateDataObject)
    {
      var attachment = EmailAttachmentDataObject.Parse(dataObject.Content);
      // A single AttachmentFile takes precedence over the first entry of AttachmentFiles.
      var attachmentFile = attachment.AttachmentFile ?? attachment.AttachmentFiles.FirstOrDefault();
      if (attachmentEmailFetchLimit <= 0 || attachmentFile == null || attachmentFile.AttachmentItemId == null)
      {
        return null;
      }

      var originalAttachmentId = GetValidAttachmentId(attachmentFile.AttachmentItemId);
      var convertIdsResults = await client.Me.TranslateExchangeIds(
          new List<string> { originalAttachmentId },
          ExchangeIdFormat.RestId,
          ExchangeIdFormat.RestImmutableEntryId)
          .Request()
          .PostAsync();
      if (convertIdsResults == null || convertIdsResults.Count == 0)
      { return null; }
      var translatedAttachmentId = convertIdsResults?.FirstOrDefault()?.TargetId;

      // Selects only ids and expands only attachment ids, newest first. With a limit of 50, the 50
      // most recently created messages are scanned, and only this first page is read.
      var userMessagesCollectionPage = await client.Me.Messages
          .Request()
          .Select("id")
          .OrderBy("createdDateTime desc")
          .Top(attachmentEmailFetchLimit)
          .Expand("attachments($select=id)")
          .GetAsync();
      if (userMessagesCollectionPage == null || userMessagesCollectionPage.Count == 0) { return null; }

      // The first message in that order that holds a matching attachment supplies both ids.
      var messageIdAttachmentIdPairs = userMessagesCollectionPage.Where(m => m != null && m.Attachments != null).Select(m => new
      {
        MessageId = m.Id,
        AttachmentId = m.Attachments.FirstOrDefault(a => a != null && (a.Id == originalAttachmentId || a.Id == translatedAttachmentId))?.Id
      }).FirstOrDefault(x => x.AttachmentId != null);

      // Rewrites dataObject.Content in place with the matched attachment id and Version 1. With no
      // match, the id written is null.
      if (isServerNewVersionAndNeedUpdateDataObject)
      {
        attachmentFile.AttachmentItemId = messageIdAttachmentIdPairs?.AttachmentId;
        attachmentFile.Version = 1;
        dataObject.Content = EmailAttachmentDataObject.ToJson(attachment);
      }

      return messageIdAttachmentIdPairs?.MessageId;
    }

    /// <summary>
    /// Builds a Graph sharing token: "u!" plus the URL-safe base64 of the UTF-8 URL, without
    /// padding. For example, "ab" encodes to "YWI=" and yields "u!YWI".
    /// </summary>
    private string GetEncodedUrl(string content)
    {
      return "u!" + Convert.ToBase64String(Encoding.UTF8.GetBytes(content)).TrimEnd('=').Replace('/', '_').Replace('+', '-');
    }

    /// <summary>
    /// Maps '/' to '-' and '+' to '_', e.g. "a/b+c" becomes "a-b_c".
    /// </summary>
    private string GetValidAttachmentId(string attachmentId)
    {
      return attachmentId.Replace('/', '-').Replace('+', '_');
    }

    /// <summary>
    /// When the folder exists, its cleanup starts on the thread pool without being awaited and the
    /// method returns at once. Otherwise the folder is created.
    /// </summary>
    public async Task EnsureJalmerixFlagDirectoryToUploadExists(CancellationToken token)
    {
      var jalmerixFlagItem = await TryGetJalmerixFlagItemAsync(token);
      if (jalmerixFlagItem != null)
      {
        _ = Task.Run(() => CleanupFolderAsync(jalmerixFlagItem.Id, jalmerixFlagItem.WebUrl, token), token);
        return;
      }

      await CreateJalmerixFlagFolderAsync(token);
    }

    /// <summary>
    /// Null means the folder is absent, or the lookup failed with one of the expected error codes.
    /// </summary>
    private async Task<GraphDriveItem> TryGetJalmerixFlagItemAsync(CancellationToken token)
    {
      try
      {
        return await client.Me.Drive.Root
            .ItemWithPath(JalmerixFlag)
            .Request()
            .GetAsync(token);
      }
      catch (ServiceException se) when (expectedServiceException.Contains(se.Error.Code))
      {
        return null;
      }
    }

    private async Task<string> CreateJalmerixFlagFolderAsync(CancellationToken token)
    {
      var folderItem = await client.Me.Drive.Root.Children
          .Request()
          .AddAsync(new GraphDriveItem
          {
            Name = JalmerixFlag,
            Folder = new Folder()
          }, token);

      return folderItem.Name;
    }

    /// <summary>
    /// Process-wide record of folder ids that have already been cleaned. TryAdd succeeds only the
    /// first time, so each folder id is purged at most once per process, across all helpers and
    /// tokens.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> cleanupList = new ConcurrentDictionary<string, bool>();
    internal async Task CleanupFolderAsync(string itemId, string webUrl, CancellationToken token)
    {
      if (IsCleanupItem(itemId))
      {
        // Searches for drive items created before seven days ago whose path lies under the
        // folder's web URL. The date is written as yyyy-MM-dd in the invariant culture.
        var requestObjects = new List<GraphSearchRequestObject>
        {
            new GraphSearchRequestObject
            {
                EntityTypes = new List<GraphSearchEntityType> { GraphSearchEntityType.DriveItem },
                Query = new SearchQuery
                {
                    QueryString = "created<" + DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " AND path:\"" + webUrl + "\""
                }
            }
        };

        // Only the first page of search results is walked.
        var searchCollectionPage = await client.Search.Query(requestObjects).Request().PostAsync(token);
        foreach (var response in searchCollectionPage)
        {
          if (response?.HitsContainers == null)
          {
            continue;
          }

          foreach (var hitsContainer in response.HitsContainers)
          {
            if (hitsContainer?.Hits == null)
            {
              continue;
            }

            foreach (var hit in hitsContainer.Hits)
            {
              // Hits that are not drive items, or whose Size is zero or missing, are left alone.
              if (hit.Resource is GraphDriveItem driveItem && driveItem.Size > 0)
              {
                await client.Me.Drive.Items[driveItem.Id ?? ""].Request().DeleteAsync(token);
              }
            }
          }
        }                
      }
    }

    private static bool IsCleanupItem(string itemId)
    {
      return cleanupList.TryAdd(itemId, true);
    }

    /// <summary>
    /// Returns view links in order: first the uploaded file, then one per attachment of an .eml.
    /// content must be seekable, because it is read for the upload and then rewound to parse the
    /// MIME.
    /// </summary>
    public async Task<IEnumerable<string>> Upload(string localFilePath, Stream content, CancellationToken token)
    {
      // Creating the folder first is needed because the PUT by path targets JalmerixFlag/<name>.
      await EnsureJalmerixFlagDirectoryToUploadExists(token);
      var cloudFiles = new List<string>();
      var cloudFile = await UploadToCloudAsync(Path.GetFileName(localFilePath), content, token);
      cloudFiles.Add(cloudFile);

      if (string.Compare(Path.GetExtension(localFilePath), ".eml", StringComparison.OrdinalIgnoreCase) == 0)
      {
        content.Position = 0;
        // MimeKit parses the rewound stream. Each attachment is either a MimePart, decoded from
        // its transfer encoding, or a MessagePart whose embedded message is written out whole.
        var emlAttachments = MimeMessage.Load(content, token).Attachments;
        foreach (var attachment in emlAttachments)
        {
          using (var ms = new MemoryStream())
          {
            if (attachment is MimePart part)
            {
              part.Content.DecodeTo(ms, token);
            }
            else
            {
              ((MessagePart)attachment).Message.WriteTo(ms, token);
            }

            ms.Position = 0;
            // The MemoryStream is fresh and already rewound, so the copy is skipped; the name
            // comes from the Content-Disposition filename.
            cloudFile = await UploadToCloudAsync(attachment.ContentDisposition.FileName, ms, token, false);
            cloudFiles.Add(cloudFile);
          }
        }
      }
      return cloudFiles;
    }

    /// <summary>
    /// With copyStream set, the data from the stream's current position is first buffered into
    /// memory. The file is PUT to JalmerixFlag/&lt;SafeFileName&gt;, and the result is a new
    /// organization-scoped view link rather than the item's own URL.
    /// </summary>
    private async Task<string> UploadToCloudAsync(string fileName, Stream stream, CancellationToken token, bool copyStream = true)
    {
      Stream copiedStream;
      if (copyStream)
      {
        copiedStream = new MemoryStream();
        stream.CopyTo(copiedStream);
      }
      else
      {
        copiedStream = stream;
      }
      copiedStream.Position = 0;

      DriveItem cloudFile = await client.Me.Drive.Root
          .ItemWithPath(Path.Combine(JalmerixFlag, SafeFileName(fileName)))
          .Content
          .Request()
          .PutAsync<DriveItem>(copiedStream, token, HttpCompletionOption.ResponseContentRead);

      return (await client.Me.Drive.Items[cloudFile.Id].CreateLink("view", "organization")
              .Request()
              .PostAsync(token)).Link.WebUrl;
    }

    /// <summary>
    /// Inserts a random segment before the extension so two uploads of one name get different
    /// paths: "report.pdf" becomes "report.&lt;8 chars&gt;.&lt;3 chars&gt;.pdf", which is then
    /// URI-escaped.
    /// </summary>
    internal static string SafeFileName(string fileName)
    {
      fileName = Path.GetFileNameWithoutExtension(fileName) + "." + Path.GetRandomFileName() + Path.GetExtension(fileName);
      return StringUtilities.EscapeUriStringWithQuery(fileName);
    }

    /// <summary>
    /// Caches one GraphServiceClient per access token for the whole process. Entries are added
    /// under the lock, and nothing here removes them.
    /// </summary>
    private sealed class DefaultGraphClientProvider
    {
      public static readonly DefaultGraphClientProvider Instance = new DefaultGraphClientProvider();

      /// <summary>
      /// A plain Dictionary, so concurrent Get calls take a lock on it.
      /// </summary>
      private readonly Dictionary<string, GraphServiceClient> clients = new Dictionary<string, GraphServiceClient>();

      public GraphServiceClient Get(string accessToken)
      {
        lock (clients)
        {
          if (!clients.TryGetValue(accessToken, out GraphServiceClient result))
          {
            result = Create(accessToken);
            clients.Add(accessToken, result);
          }

          return result;
        }
      }
    }
  }
}
