using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalmeRo.Interop.DataObjects
{
  /// <summary>
  /// The JSON (camelCase) that Outlook on the web puts in a mail row drag.
  /// </summary>
  public class EmailDataObject
  {
    internal static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// The ids of the dragged messages.
    /// </summary>
    public List<string> LatestItemIds { get; set; }

    public static EmailDataObject Parse(string content) => JsonSerializer.Deserialize<EmailDataObject>(content, JsonOptions);
  }

  /// <summary>
  /// The JSON (camelCase) that Outlook on the web puts in an attachment drag: one attachment or a
  /// list of them. Properties not read here are kept, so ToJson gives back the whole drag.
  /// </summary>
  public class EmailAttachmentDataObject
  {
    public AttachmentFile AttachmentFile { get; set; }

    public List<AttachmentFile> AttachmentFiles { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> OtherProperties { get; set; }

    public static EmailAttachmentDataObject Parse(string content) => JsonSerializer.Deserialize<EmailAttachmentDataObject>(content, EmailDataObject.JsonOptions);

    public static string ToJson(EmailAttachmentDataObject dataObject) => JsonSerializer.Serialize(dataObject, EmailDataObject.JsonOptions);
  }

  public class AttachmentFile
  {
    public string AttachmentItemId { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// 0: AttachmentItemId is the id from the drag; 1: it is the id of the attachment in the
    /// message found for it.
    /// </summary>
    public int Version { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> OtherProperties { get; set; }
  }
}
