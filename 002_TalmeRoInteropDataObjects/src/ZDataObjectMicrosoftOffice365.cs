/*
 * Recognizes drags from web mail and file pages by their clipboard content, then turns them into a
 * file-drop data object of downloaded files. TryConvert reads the custom MIME format through
 * ZChromeMimeDataObject, or falls back to a Text format holding a sharepoint.com URL. It stores
 * the raw content together with a DragType. GetIdentity pulls a user name out of that content.
 * CreateDataObject downloads the matching mail, file or attachment, passing AccessToken and
 * OwnerId to GraphClientHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;


namespace TalmeRo.Interop.DataObjects
{
    public class ZDataObjectMicrosoftOffice365
    {
        #region Public Constructors
        public ZDataObjectMicrosoftOffice365()
        {
        }
        #endregion

        #region Public Enums
        public enum DragType
        {
            /// <summary>
            /// Unknown is the default value, so an instance not filled by TryConvert gets an empty
            /// identity and a data object with no downloaded files.
            /// </summary>
            Unknown,
            Email,
            OneDriveFile,
            EmailAttachment
        }
        #endregion

        #region Public Methods
        public static bool TryConvert(IDataObject dragObject, out ZDataObjectMicrosoftOffice365 dataObjectMicrosoftOffice365)
        {
            // Both conditions must hold: Text has to be among the listed formats and its data,
            // cast to string, must match the URL pattern.
            static bool IsMicrosoftOffice365TextFormat(IDataObject dataObject)
                => dataObject.GetFormats().Contains(ZDataObjectWebFormat.Text)
                    && Regex.IsMatch((string)dataObject.GetData(ZDataObjectWebFormat.Text), ZDataObjectWebFormat.MicrosoftOffice365TextFormatRegex);

            dataObjectMicrosoftOffice365 = null;
            // The custom MIME format takes precedence; when it is present but names neither
            // maillistrow nor attachment, the method returns false without checking the Text
            // format.
            if (ZChromeMimeDataObject.GetDataPresent(dragObject))
            {
                var zChromeMimeDataObject = ZChromeMimeDataObject.GetData(dragObject);

                // ToLower makes the comparison ignore case, so a format named MailListRow also
                // counts as an email.
                if (zChromeMimeDataObject.DataFormat.ToLower() == "maillistrow")
                {
                    dataObjectMicrosoftOffice365 = new ZDataObjectMicrosoftOffice365
                    {
                        Content = zChromeMimeDataObject.Content,
                        Format = DragType.Email
                    };

                    return true;
                }
                else if (zChromeMimeDataObject.DataFormat.ToLower() == "attachment")
                {
                    dataObjectMicrosoftOffice365 = new ZDataObjectMicrosoftOffice365
                    {
                        Content = zChromeMimeDataObject.Content,
                        Format = DragType.EmailAttachment
                    };

                    return true;
                }
            }
            else if (IsMicrosoftOffice365TextFormat(dragObject))
            {
                // The whole Text string, the URL itself, becomes the content that DownloadFile
                // receives later.
                dataObjectMicrosoftOffice365 = new ZDataObjectMicrosoftOffice365
                {
                    Content = (string)dragObject.GetData(ZDataObjectWebFormat.Text),
                    Format = DragType.OneDriveFile,
                };

                return true;
            }

            return false;
        }

        public string GetIdentity()
        {
            switch (Format)
            {
                case DragType.Email:
                case DragType.EmailAttachment:
                    return new Regex("\"userIdentity\":\"([^\"]+?)@")
                        .Match(Content).Groups[1].Value;

                case DragType.OneDriveFile:
                    // Captures the word characters after personal/ up to the first underscore, so
                    // ".../personal/abc_x_com/..." gives "abc".
                    return new Regex("personal/(\\w+?)_")
                        .Match(Content).Groups[1].Value;

                default:
                    return string.Empty;
            }
        }

        public virtual ZDataObject CreateDataObject()
        {
            var helper = new GraphClientHelper(AccessToken);

            IEnumerable<string> attachmentPath;
            switch (Format)
            {
                case DragType.Email:
                    // Each message id can yield several paths, which SelectMany flattens; ToList
                    // runs every download right here, one after another, blocking on each task.
                    attachmentPath = EmailDataObject.Parse(Content).LatestItemIds
                        .SelectMany(msgId => helper.DownloadMail(msgId).GetAwaiter().GetResult()).ToList();
                    break;

                case DragType.OneDriveFile:
                    attachmentPath = new[] { helper.DownloadFile(Content).GetAwaiter().GetResult() };
                    break;

                case DragType.EmailAttachment:
                    var emailAttachmentDataObject = EmailAttachmentDataObject.Parse(Content);
                    // A single AttachmentFile is preferred over the AttachmentFiles list, of which
                    // only the first entry is used; a null parse result or no file gives an empty
                    // path list.
                    AttachmentFile attachmentFile = emailAttachmentDataObject?.AttachmentFile ?? emailAttachmentDataObject?.AttachmentFiles?.FirstOrDefault();
                    // Version 0 selects DownloadAttachmentAsync; any other version goes through
                    // the translated-attachment-id download.
                    attachmentPath = attachmentFile == null
                        ? Array.Empty<string>()
                        : new[]
                            {
                                (attachmentFile.Version == 0
                                 ? helper.DownloadAttachmentAsync(OwnerId, attachmentFile)
                                 : helper.DownloadAttachmentByTranslatedAttachmentIdAsync(OwnerId, attachmentFile))
                                 .GetAwaiter().GetResult()
                            };
                    break;

                default:
                    attachmentPath = new string[0];
                    break;
            }

            ZDataObject ret;
            // A file drop is built when at least one download returned a path; otherwise the
            // result wraps an empty DataObject.
            if (attachmentPath.Any(x => x != null))
            {
                string[] files = attachmentPath.ToArray();
                ret = new ZAutoDeleteFileDropDataObject(files, false);
                // The same array is also set explicitly as FileDrop data on the new object.
                ret.SetData(DataFormats.FileDrop, files);
            }
            else
            {
                ret = ZDataObject.FromData(new DataObject(), false);
            }

            return ret;
        }
        #endregion

        public string Content { get; set; }

        /// <summary>
        /// Handed to GraphClientHelper each time CreateDataObject runs.
        /// </summary>
        public string AccessToken { get; set; }

        public DragType Format { get; set; }

        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string WindowTitleAndHwnd { get; set; } = string.Empty;

        /// <summary>
        /// Passed along with the attachment to whichever attachment download is chosen.
        /// </summary>
        public string OwnerId { get; set; }

        #region Auxiliary Structures

        #region Supported Web Clipboard formats

        public readonly struct ZDataObjectWebFormat
        {
            public const string Text = "Text";
            /// <summary>
            /// The format name that ZChromeMimeDataObject reads.
            /// </summary>
            public const string ChromiumDataFormat = "Chromium Web Custom MIME Data Format";
            /// <summary>
            /// Case-insensitive pattern for an https URL containing sharepoint.com followed by a
            /// slash and at least one more character; Regex.IsMatch accepts it anywhere in the
            /// text.
            /// </summary>
            public const string MicrosoftOffice365TextFormatRegex = @"(?i)https:\/\/.+sharepoint\.com\/.+";
        }
        #endregion
        #endregion
    }
}
