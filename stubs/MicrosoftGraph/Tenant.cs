// Stand-in for the Office 365 tenant that the Microsoft Graph SDK v4 talks to (see GraphServiceClient.cs): it
// answers the stand-in's requests from a folder on this machine named by the environment variable
// GRAPH_STANDIN_TENANT. Layout of that folder:
//
//   mailbox/<message id>.eml  the signed-in user's messages, parsed with MimeKit. The file name without .eml is
//                             the message id; the subject is the Subject header; createdDateTime is the file's
//                             time (the earlier of its creation and last-write times, so `touch -d` sets it);
//                             the attachments are MimeKit's MimeMessage.Attachments, numbered from 0.
//                             An attachment's id is the base64 of "<message id>/<number>" written in Exchange's
//                             REST alphabet ('/' -> '-', '+' -> '_'); its immutable entry id, which Outlook on the
//                             web puts in a drag, is the base64 of "immutable:<message id>/<number>"
//                             (e.g. `printf 'immutable:msg1/0' | base64`). TranslateExchangeIds converts them.
//   drive/                    the root of the user's OneDrive. A drive item's web URL is
//                             https://tenant-my.sharepoint.com/personal/user_tenant_com/Documents/<path>; any URL
//                             whose path holds /Documents/<path> names drive/<path>, so a sharing id
//                             ("u!" + unpadded base64url of such a URL) decodes back to that file. Uploads are
//                             written there (into existing folders), created folders too, and a file's created
//                             date for search is its file time as above.
//   links.txt                 one line "<type> <scope> <url>" (tab-separated) per sharing link created.
//
// An id, path or URL naming nothing in the folder gives ServiceException code itemNotFound.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace Microsoft.Graph
{
    internal sealed class Tenant
    {
        public const string FolderVariable = "GRAPH_STANDIN_TENANT";
        public const string DriveWebUrl = "https://tenant-my.sharepoint.com/personal/user_tenant_com/Documents";
        private const string ImmutablePrefix = "immutable:";

        /// <summary>
        /// Only paths under me/messages are recognised, so Graph paths such as me/mailFolders or
        /// another user's mailbox give invalidRequest in this stub.
        /// </summary>
        private static readonly Regex MessageRoute = new Regex(@"^me/messages(?:/(?<mid>[^/]*)(?:/attachments/(?<aid>[^/]*))?)?(?<value>/\$value)?$");
        private static readonly Regex DriveRoute = new Regex(@"^(?:me/drive/root(?::/(?<path>[^:]*):)?|me/drive/items/(?<id>[^/]*)|shares/(?<share>[^/]*)/driveItem)(?:/(?<action>content|children|createLink))?$");
        private static readonly Regex ShareRoute = new Regex(@"^shares/(?<share>[^/]*)$");

        private readonly string folder;

        private Tenant(string folder) => this.folder = folder;

        internal static Tenant Current
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable(FolderVariable);
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                {
                    throw new InvalidOperationException("The Graph stand-in needs the environment variable " + FolderVariable + " naming an existing tenant folder.");
                }

                return new Tenant(folder);
            }
        }

        private static ServiceException NotFound(string what) => ServiceException.Of("itemNotFound", "The resource could not be found: " + what);

        private static ServiceException Invalid(string what) => ServiceException.Of("invalidRequest", what);

        private static DateTime FileTime(string path)
        {
            var created = File.GetCreationTime(path);
            var written = File.GetLastWriteTime(path);
            return created < written ? created : written;
        }

        // ---- Mailbox ----

        private string MessageFile(string id)
        {
            var mailbox = Path.Combine(folder, "mailbox");
            var file = Directory.Exists(mailbox)
                ? Directory.GetFiles(mailbox, "*.eml").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == id)
                : null;
            return file ?? throw NotFound("message " + id);
        }

        private Match RouteMessage(string path, bool rawValue)
        {
            var match = MessageRoute.Match(path);
            if (!match.Success || match.Groups["value"].Success != rawValue)
            {
                throw Invalid("Unsupported request " + path);
            }

            return match;
        }

        // The caller escapes an id twice so that a '/' in it survives the URL; Graph unescapes both times.
        private static string UnescapeId(string segment) => Uri.UnescapeDataString(Uri.UnescapeDataString(segment));

        private static bool Lists(string option, string name)
            => option != null && Regex.IsMatch(option, @"(^|,)\s*" + name + @"\b", RegexOptions.IgnoreCase);

        private Message ToMessage(string file, string select, string expand)
        {
            var id = Path.GetFileNameWithoutExtension(file);
            var mime = MimeMessage.Load(file);
            return new Message
            {
                Id = id,
                Subject = select == null || Lists(select, "subject") ? mime.Subject : null,
                Attachments = Lists(expand, "attachments")
                    ? new CollectionPage<Attachment>(mime.Attachments.Select((a, n) => new Attachment { Id = EncodeId(id + "/" + n, ExchangeIdFormat.RestId) }))
                    : null
            };
        }

        public Message GetMessage(string path, string select, string expand)
        {
            var match = RouteMessage(path, false);
            if (!match.Groups["mid"].Success || match.Groups["aid"].Success)
            {
                throw Invalid("Unsupported request " + path);
            }

            return ToMessage(MessageFile(UnescapeId(match.Groups["mid"].Value)), select, expand);
        }

        public CollectionPage<Message> ListMessages(string path, string select, string expand, string orderBy, string top)
        {
            if (RouteMessage(path, false).Groups["mid"].Success)
            {
                throw Invalid("Unsupported request " + path);
            }

            var mailbox = Path.Combine(folder, "mailbox");
            IEnumerable<string> files = Directory.Exists(mailbox) ? Directory.GetFiles(mailbox, "*.eml").OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
            if (orderBy != null)
            {
                // Only createdDateTime can be ordered on here; Graph also orders messages by other
                // properties, which this stub rejects with invalidRequest.
                var order = Regex.Match(orderBy, @"^\s*createdDateTime(?:\s+(?<dir>asc|desc))?\s*$", RegexOptions.IgnoreCase);
                if (!order.Success)
                {
                    throw Invalid("Unsupported $orderby " + orderBy);
                }

                files = string.Equals(order.Groups["dir"].Value, "desc", StringComparison.OrdinalIgnoreCase)
                    ? files.OrderByDescending(FileTime)
                    : files.OrderBy(FileTime);
            }

            // Messages past the top count are dropped and no next page is offered, whereas Graph's
            // response links to the rest of the mailbox.
            return new CollectionPage<Message>(files.Take(top == null ? 10 : int.Parse(top, CultureInfo.InvariantCulture)).Select(f => ToMessage(f, select, expand)));
        }

        /// <summary>The raw MIME text of a message, or the decoded content of one of its attachments.</summary>
        public byte[] GetMailContent(string path)
        {
            var match = RouteMessage(path, true);
            var messageId = UnescapeId(match.Groups["mid"].Value);
            var file = MessageFile(messageId);
            if (!match.Groups["aid"].Success)
            {
                return File.ReadAllBytes(file);
            }

            var attachmentId = UnescapeId(match.Groups["aid"].Value);
            var key = DecodeId(attachmentId, ExchangeIdFormat.RestId);
            var prefix = messageId + "/";
            var attachments = MimeMessage.Load(file).Attachments.ToList();
            if (key == null || !key.StartsWith(prefix, StringComparison.Ordinal)
                || !int.TryParse(key.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number >= attachments.Count)
            {
                throw NotFound("attachment " + attachmentId);
            }

            using (var content = new MemoryStream())
            {
                if (attachments[number] is MimePart part)
                {
                    part.Content.DecodeTo(content);
                }
                else
                {
                    ((MessagePart)attachments[number]).Message.WriteTo(content);
                }

                return content.ToArray();
            }
        }

        private static string EncodeId(string key, ExchangeIdFormat format)
            => Convert.ToBase64String(Encoding.UTF8.GetBytes((format == ExchangeIdFormat.RestImmutableEntryId ? ImmutablePrefix : "") + key))
                .Replace('/', '-').Replace('+', '_');

        /// <summary>The item key an id of the given format stands for, or null if it is no such id.</summary>
        private static string DecodeId(string id, ExchangeIdFormat format)
        {
            string text;
            try
            {
                text = Encoding.UTF8.GetString(Convert.FromBase64String(id.Replace('-', '/').Replace('_', '+')));
            }
            catch (FormatException)
            {
                return null;
            }

            var immutable = text.StartsWith(ImmutablePrefix, StringComparison.Ordinal);
            if (immutable != (format == ExchangeIdFormat.RestImmutableEntryId))
            {
                return null;
            }

            return immutable ? text.Substring(ImmutablePrefix.Length) : text;
        }

        /// <summary>An id that is not of the source format gets a result without TargetId.</summary>
        public CollectionPage<ConvertIdResult> TranslateExchangeIds(IEnumerable<string> inputIds, ExchangeIdFormat targetIdType, ExchangeIdFormat? sourceIdType)
        {
            return new CollectionPage<ConvertIdResult>(inputIds.Select(id =>
            {
                var key = sourceIdType.HasValue
                    ? DecodeId(id, sourceIdType.Value)
                    : DecodeId(id, ExchangeIdFormat.RestId) ?? DecodeId(id, ExchangeIdFormat.RestImmutableEntryId);
                // Each result carries only TargetId; an id that cannot be converted gets a null
                // TargetId and no error details, unlike the SDK's ConvertIdResult, which also has
                // SourceId and ErrorDetails.
                return new ConvertIdResult { TargetId = key == null ? null : EncodeId(key, targetIdType) };
            }));
        }

        // ---- Drive ----

        private static string ItemId(string relative)
            => relative.Length == 0 ? "root" : Convert.ToBase64String(Encoding.UTF8.GetBytes(relative)).TrimEnd('=').Replace('/', '_').Replace('+', '-');

        private static string FromBase64Url(string text)
        {
            text = text.Replace('_', '/').Replace('-', '+');
            return Encoding.UTF8.GetString(Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=')));
        }

        private static string WebUrl(string relative)
            => DriveWebUrl + (relative.Length == 0 ? "" : "/" + string.Join("/", relative.Split('/').Select(Uri.EscapeDataString)));

        /// <summary>The drive path that a web URL names: the part of its path after /Documents/.</summary>
        private static string FromWebUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                throw NotFound(url);
            }

            var path = uri.AbsolutePath.TrimEnd('/');
            var start = path.IndexOf("/Documents", StringComparison.OrdinalIgnoreCase);
            if (start < 0 || (path.Length > start + 10 && path[start + 10] != '/'))
            {
                throw NotFound(url);
            }

            return string.Join("/", path.Substring(start + 10).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString));
        }

        private static string FromShareId(string shareId)
        {
            if (!shareId.StartsWith("u!", StringComparison.Ordinal))
            {
                throw Invalid("Unsupported sharing id " + shareId);
            }

            try
            {
                return FromWebUrl(FromBase64Url(shareId.Substring(2)));
            }
            catch (FormatException)
            {
                throw Invalid("Malformed sharing id " + shareId);
            }
        }

        /// <summary>The drive path a request names, checked to stay within the drive.</summary>
        private string RouteDrive(string path, string action)
        {
            var match = DriveRoute.Match(path);
            if (!match.Success || match.Groups["action"].Value != action)
            {
                throw Invalid("Unsupported request " + path);
            }

            string relative;
            if (match.Groups["id"].Success)
            {
                var id = Uri.UnescapeDataString(match.Groups["id"].Value);
                try
                {
                    relative = id == "root" ? "" : FromBase64Url(id);
                }
                catch (FormatException)
                {
                    throw NotFound("item " + id);
                }

                if (relative.Length == 0 && id != "root")
                {
                    throw NotFound("item " + id);
                }
            }
            else if (match.Groups["share"].Success)
            {
                relative = FromShareId(Uri.UnescapeDataString(match.Groups["share"].Value));
            }
            else
            {
                relative = Uri.UnescapeDataString(match.Groups["path"].Value);
            }

            var segments = relative.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Any(s => s == "." || s == ".."))
            {
                throw NotFound(relative);
            }

            return string.Join("/", segments);
        }

        private string Local(string relative) => Path.Combine(new[] { folder, "drive" }.Concat(relative.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());

        private DriveItem ToDriveItem(string relative)
        {
            var local = Local(relative);
            var isFolder = Directory.Exists(local);
            if (!isFolder && !File.Exists(local))
            {
                throw NotFound(relative);
            }

            // The id is derived from the item's path, so it changes when the item is renamed or
            // moved, unlike Graph's ids, which stay with the item.
            return new DriveItem
            {
                Id = ItemId(relative),
                Name = relative.Length == 0 ? "root" : Path.GetFileName(local),
                WebUrl = WebUrl(relative),
                Size = isFolder ? Directory.GetFiles(local, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : new FileInfo(local).Length,
                Folder = isFolder ? new Folder() : null
            };
        }

        public DriveItem GetDriveItem(string path) => ToDriveItem(RouteDrive(path, ""));

        /// <summary>
        /// Items are removed from disk outright, whereas Graph moves a deleted drive item to the
        /// recycle bin.
        /// </summary>
        public void DeleteDriveItem(string path)
        {
            var relative = RouteDrive(path, "");
            var local = Local(relative);
            if (relative.Length == 0)
            {
                throw ServiceException.Of("accessDenied", "The drive root cannot be deleted.");
            }

            if (Directory.Exists(local))
            {
                Directory.Delete(local, true);
            }
            else if (File.Exists(local))
            {
                File.Delete(local);
            }
            else
            {
                throw NotFound(relative);
            }
        }

        /// <summary>Creates a folder in a folder; a name that is taken gives nameAlreadyExists.</summary>
        public DriveItem AddChild(string path, DriveItem driveItem)
        {
            var parent = RouteDrive(path, "children");
            if (!Directory.Exists(Local(parent)))
            {
                throw NotFound(parent);
            }

            if (driveItem?.Folder == null || string.IsNullOrEmpty(driveItem.Name) || driveItem.Name.IndexOfAny(new[] { '/', '\\' }) >= 0 || driveItem.Name == "..")
            {
                throw Invalid("A new child needs a folder facet and a plain name.");
            }

            var relative = parent.Length == 0 ? driveItem.Name : parent + "/" + driveItem.Name;
            var local = Local(relative);
            if (Directory.Exists(local) || File.Exists(local))
            {
                throw ServiceException.Of("nameAlreadyExists", "An item named " + driveItem.Name + " already exists.");
            }

            Directory.CreateDirectory(local);
            return ToDriveItem(relative);
        }

        public Stream ReadDriveFile(string path)
        {
            var relative = RouteDrive(path, "content");
            var local = Local(relative);
            if (!File.Exists(local))
            {
                throw NotFound(relative);
            }

            return new MemoryStream(File.ReadAllBytes(local));
        }

        /// <summary>Writes (or replaces) a file in an existing folder.</summary>
        public DriveItem WriteDriveFile(string path, Stream content)
        {
            var relative = RouteDrive(path, "content");
            var local = Local(relative);
            if (relative.Length == 0 || Directory.Exists(local))
            {
                throw Invalid("Content can only be written to a file.");
            }

            if (!Directory.Exists(Path.GetDirectoryName(local)))
            {
                throw NotFound(relative.Contains("/") ? relative.Substring(0, relative.LastIndexOf('/')) : relative);
            }

            using (var file = File.Create(local))
            {
                content.CopyTo(file);
            }

            return ToDriveItem(relative);
        }

        /// <summary>
        /// Any type and scope are accepted and only logged, and the link returned is the item's own
        /// web URL, whereas Graph checks both and returns a separate sharing URL.
        /// </summary>
        public Permission CreateLink(string path, string type, string scope)
        {
            var item = ToDriveItem(RouteDrive(path, "createLink"));
            File.AppendAllText(Path.Combine(folder, "links.txt"), type + "\t" + scope + "\t" + item.WebUrl + Environment.NewLine);
            return new Permission { Link = new SharingLink { WebUrl = item.WebUrl } };
        }

        public SharedDriveItem GetSharedDriveItem(string path)
        {
            var match = ShareRoute.Match(path);
            if (!match.Success)
            {
                throw Invalid("Unsupported request " + path);
            }

            var shareId = Uri.UnescapeDataString(match.Groups["share"].Value);
            ToDriveItem(FromShareId(shareId));
            return new SharedDriveItem { Id = shareId };
        }

        // ---- Search ----

        /// <summary>
        /// Drive item search with a query of terms joined by " AND ": created&lt;date (in the current culture,
        /// as the caller writes it) and path:"web URL of a folder". Hits are the files that match every term.
        /// </summary>
        public CollectionPage<SearchResponse> Search(IEnumerable<SearchRequestObject> requests)
        {
            return new CollectionPage<SearchResponse>(requests.Select(request =>
            {
                // A request for other entity types gets an empty response, where Graph would
                // search messages, events and other kinds of items.
                if (request.EntityTypes == null || !request.EntityTypes.Contains(EntityType.DriveItem))
                {
                    return new SearchResponse { HitsContainers = new SearchHitsContainer[0] };
                }

                var drive = Path.Combine(folder, "drive");
                IEnumerable<string> files = Directory.Exists(drive)
                    ? Directory.GetFiles(drive, "*", SearchOption.AllDirectories)
                    : Enumerable.Empty<string>();
                // The query is split only on " AND "; free text, OR and other properties give
                // invalidRequest here, where Graph would run them as a search query.
                foreach (var term in Regex.Split(request.Query?.QueryString ?? "", " AND "))
                {
                    var created = Regex.Match(term, @"^\s*created<(?<date>.+?)\s*$");
                    var under = Regex.Match(term, @"^\s*path:""?(?<url>[^""]*)""?\s*$");
                    if (created.Success && DateTime.TryParse(created.Groups["date"].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var before))
                    {
                        files = files.Where(f => FileTime(f) < before);
                    }
                    else if (under.Success)
                    {
                        var root = Local(FromWebUrl(under.Groups["url"].Value)) + Path.DirectorySeparatorChar;
                        files = files.Where(f => f.StartsWith(root, StringComparison.Ordinal));
                    }
                    else
                    {
                        throw Invalid("Unsupported search term " + term);
                    }
                }

                var prefix = drive.Length + 1;
                var hits = files.ToList().Select(f => new SearchHit { Resource = ToDriveItem(f.Substring(prefix).Replace(Path.DirectorySeparatorChar, '/')) });
                return new SearchResponse { HitsContainers = new[] { new SearchHitsContainer { Hits = hits.ToList() } } };
            }));
        }
    }
}
