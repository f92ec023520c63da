// Stand-in for the Microsoft Graph SDK v4 models that GraphClientHelper reads and writes (see
// GraphServiceClient.cs); the tenant folder of Tenant.cs fills them.
using System.Collections.Generic;

namespace Microsoft.Graph
{
    /// <summary>One page of a collection response.</summary>
    public class CollectionPage<T> : List<T>
    {
        public CollectionPage() { }

        public CollectionPage(IEnumerable<T> items) : base(items) { }
    }

    public class Entity
    {
        public string Id { get; set; }
    }

    public class Message : Entity
    {
        public string Subject { get; set; }

        public CollectionPage<Attachment> Attachments { get; set; }
    }

    public class Attachment : Entity
    {
    }

    /// <summary>
    /// The SDK's enum also defines EntryId, EwsId and ImmutableEntryId, which this stub leaves out.
    /// </summary>
    public enum ExchangeIdFormat
    {
        RestId,
        RestImmutableEntryId
    }

    public class ConvertIdResult
    {
        public string TargetId { get; set; }
    }

    public class DriveItem : Entity
    {
        public string Name { get; set; }

        public string WebUrl { get; set; }

        public long? Size { get; set; }

        public Folder Folder { get; set; }
    }

    public class Folder
    {
    }

    public class SharedDriveItem : Entity
    {
    }

    public class Permission : Entity
    {
        public SharingLink Link { get; set; }
    }

    public class SharingLink
    {
        public string WebUrl { get; set; }
    }

    /// <summary>
    /// The SDK's enum also names other searchable types, such as message and event.
    /// </summary>
    public enum EntityType
    {
        DriveItem
    }

    public class SearchRequestObject
    {
        public IEnumerable<EntityType> EntityTypes { get; set; }

        public SearchQuery Query { get; set; }
    }

    public class SearchQuery
    {
        public string QueryString { get; set; }
    }

    public class SearchResponse
    {
        public IEnumerable<SearchHitsContainer> HitsContainers { get; set; }
    }

    public class SearchHitsContainer
    {
        public IEnumerable<SearchHit> Hits { get; set; }
    }

    public class SearchHit
    {
        public Entity Resource { get; set; }
    }
}
