// Stand-in for the Microsoft Graph SDK v4 (Microsoft.Graph 4.x with Microsoft.Graph.Core 2.x, which NuGet
// does not serve here) and for the Office 365 tenant behind it, which this machine cannot reach. It holds only
// the members that TalmeRo.Interop.DataObjects' GraphClientHelper calls, written from those callers.
//
// Requests are answered from a tenant folder on this machine, named by the environment variable
// GRAPH_STANDIN_TENANT (see Tenant.cs for its layout): mailbox/<message id>.eml are the user's messages,
// drive/ is the root of the user's OneDrive. Each request is first handed, as an HttpRequestMessage, to the
// client's authentication provider, as the SDK does; a request that leaves without a bearer token fails with
// ServiceException code InvalidAuthenticationToken. An id the tenant lacks fails with code itemNotFound.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public delegate Task AuthenticateRequestAsyncDelegate(HttpRequestMessage request);

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        public DelegateAuthenticationProvider(AuthenticateRequestAsyncDelegate authenticateRequestAsyncDelegate)
        {
            AuthenticateRequestAsyncDelegate = authenticateRequestAsyncDelegate;
        }

        public AuthenticateRequestAsyncDelegate AuthenticateRequestAsyncDelegate { get; set; }

        public Task AuthenticateRequestAsync(HttpRequestMessage request) => AuthenticateRequestAsyncDelegate(request);
    }

    public class Error
    {
        public string Code { get; set; }

        public string Message { get; set; }
    }

    public class ServiceException : Exception
    {
        public ServiceException(Error error, Exception innerException = null)
            : base(error?.Code + ": " + error?.Message, innerException)
        {
            Error = error;
        }

        public Error Error { get; }

        internal static ServiceException Of(string code, string message) => new ServiceException(new Error { Code = code, Message = message });
    }

    public class GraphServiceClient
    {
        public GraphServiceClient(IAuthenticationProvider authenticationProvider)
        {
            AuthenticationProvider = authenticationProvider;
        }

        public IAuthenticationProvider AuthenticationProvider { get; }

        /// <summary>
        /// Fixed to this one address in this stub; the SDK's client also has a constructor that
        /// takes another base URL.
        /// </summary>
        public string BaseUrl { get; } = "https://graph.microsoft.com/v1.0";

        public UserRequestBuilder Me => new UserRequestBuilder(BaseUrl + "/me", this);

        public SharesCollectionRequestBuilder Shares => new SharesCollectionRequestBuilder(BaseUrl + "/shares", this);

        public SearchEntityRequestBuilder Search => new SearchEntityRequestBuilder(BaseUrl + "/search", this);
    }

    // ---- Request builders: each one is a request URL below the client's BaseUrl. ----

    public abstract class BaseRequestBuilder
    {
        protected BaseRequestBuilder(string requestUrl, GraphServiceClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; }

        public GraphServiceClient Client { get; }

        public string AppendSegmentToRequestUrl(string urlSegment) => RequestUrl + "/" + urlSegment;
    }

    public class UserRequestBuilder : BaseRequestBuilder
    {
        public UserRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public UserMessagesCollectionRequestBuilder Messages => new UserMessagesCollectionRequestBuilder(AppendSegmentToRequestUrl("messages"), Client);

        public DriveRequestBuilder Drive => new DriveRequestBuilder(AppendSegmentToRequestUrl("drive"), Client);

        public UserTranslateExchangeIdsRequestBuilder TranslateExchangeIds(IEnumerable<string> InputIds, ExchangeIdFormat TargetIdType, ExchangeIdFormat? SourceIdType = null)
            => new UserTranslateExchangeIdsRequestBuilder(AppendSegmentToRequestUrl("translateExchangeIds"), Client, InputIds, TargetIdType, SourceIdType);
    }

    public class UserMessagesCollectionRequestBuilder : BaseRequestBuilder
    {
        public UserMessagesCollectionRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public MessageRequestBuilder this[string id] => new MessageRequestBuilder(AppendSegmentToRequestUrl(id), Client);

        public UserMessagesCollectionRequest Request() => new UserMessagesCollectionRequest(RequestUrl, Client);
    }

    public class MessageRequestBuilder : BaseRequestBuilder
    {
        public MessageRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public MessageAttachmentsCollectionRequestBuilder Attachments => new MessageAttachmentsCollectionRequestBuilder(AppendSegmentToRequestUrl("attachments"), Client);

        public MessageRequest Request() => new MessageRequest(RequestUrl, Client);
    }

    public class MessageAttachmentsCollectionRequestBuilder : BaseRequestBuilder
    {
        public MessageAttachmentsCollectionRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public AttachmentRequestBuilder this[string id] => new AttachmentRequestBuilder(AppendSegmentToRequestUrl(id), Client);
    }

    public class AttachmentRequestBuilder : BaseRequestBuilder
    {
        public AttachmentRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public AttachmentRequest Request() => new AttachmentRequest(RequestUrl, Client);
    }

    public class UserTranslateExchangeIdsRequestBuilder : BaseRequestBuilder
    {
        private readonly IEnumerable<string> inputIds;
        private readonly ExchangeIdFormat targetIdType;
        private readonly ExchangeIdFormat? sourceIdType;

        public UserTranslateExchangeIdsRequestBuilder(string requestUrl, GraphServiceClient client, IEnumerable<string> inputIds, ExchangeIdFormat targetIdType, ExchangeIdFormat? sourceIdType)
            : base(requestUrl, client)
        {
            this.inputIds = inputIds;
            this.targetIdType = targetIdType;
            this.sourceIdType = sourceIdType;
        }

        public UserTranslateExchangeIdsRequest Request() => new UserTranslateExchangeIdsRequest(RequestUrl, Client, inputIds, targetIdType, sourceIdType);
    }

    public class DriveRequestBuilder : BaseRequestBuilder
    {
        public DriveRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public DriveItemRequestBuilder Root => new DriveItemRequestBuilder(AppendSegmentToRequestUrl("root"), Client);

        public DriveItemsCollectionRequestBuilder Items => new DriveItemsCollectionRequestBuilder(AppendSegmentToRequestUrl("items"), Client);
    }

    public class DriveItemsCollectionRequestBuilder : BaseRequestBuilder
    {
        public DriveItemsCollectionRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public DriveItemRequestBuilder this[string id] => new DriveItemRequestBuilder(AppendSegmentToRequestUrl(id), Client);
    }

    public class DriveItemRequestBuilder : BaseRequestBuilder
    {
        public DriveItemRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        /// <summary>The item at a path below this one, addressed as "item:/path:".</summary>
        public DriveItemRequestBuilder ItemWithPath(string path) => new DriveItemRequestBuilder(RequestUrl + ":/" + path.Replace('\\', '/').TrimStart('/') + ":", Client);

        public DriveItemChildrenCollectionRequestBuilder Children => new DriveItemChildrenCollectionRequestBuilder(AppendSegmentToRequestUrl("children"), Client);

        public DriveItemContentRequestBuilder Content => new DriveItemContentRequestBuilder(AppendSegmentToRequestUrl("content"), Client);

        public DriveItemCreateLinkRequestBuilder CreateLink(string type, string scope = null)
            => new DriveItemCreateLinkRequestBuilder(AppendSegmentToRequestUrl("createLink"), Client, type, scope);

        public DriveItemRequest Request() => new DriveItemRequest(RequestUrl, Client);
    }

    public class DriveItemChildrenCollectionRequestBuilder : BaseRequestBuilder
    {
        public DriveItemChildrenCollectionRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public DriveItemChildrenCollectionRequest Request() => new DriveItemChildrenCollectionRequest(RequestUrl, Client);
    }

    public class DriveItemContentRequestBuilder : BaseRequestBuilder
    {
        public DriveItemContentRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public DriveItemContentRequest Request() => new DriveItemContentRequest(RequestUrl, Client);
    }

    public class DriveItemCreateLinkRequestBuilder : BaseRequestBuilder
    {
        private readonly string type;
        private readonly string scope;

        public DriveItemCreateLinkRequestBuilder(string requestUrl, GraphServiceClient client, string type, string scope) : base(requestUrl, client)
        {
            this.type = type;
            this.scope = scope;
        }

        public DriveItemCreateLinkRequest Request() => new DriveItemCreateLinkRequest(RequestUrl, Client, type, scope);
    }

    public class SharesCollectionRequestBuilder : BaseRequestBuilder
    {
        public SharesCollectionRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public SharedDriveItemRequestBuilder this[string id] => new SharedDriveItemRequestBuilder(AppendSegmentToRequestUrl(id), Client);
    }

    public class SharedDriveItemRequestBuilder : BaseRequestBuilder
    {
        public SharedDriveItemRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public DriveItemRequestBuilder DriveItem => new DriveItemRequestBuilder(AppendSegmentToRequestUrl("driveItem"), Client);

        public SharedDriveItemRequest Request() => new SharedDriveItemRequest(RequestUrl, Client);
    }

    public class SearchEntityRequestBuilder : BaseRequestBuilder
    {
        public SearchEntityRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public SearchEntityQueryRequestBuilder Query(IEnumerable<SearchRequestObject> requests)
            => new SearchEntityQueryRequestBuilder(AppendSegmentToRequestUrl("query"), Client, requests);
    }

    public class SearchEntityQueryRequestBuilder : BaseRequestBuilder
    {
        private readonly IEnumerable<SearchRequestObject> requests;

        public SearchEntityQueryRequestBuilder(string requestUrl, GraphServiceClient client, IEnumerable<SearchRequestObject> requests) : base(requestUrl, client)
        {
            this.requests = requests;
        }

        public SearchEntityQueryRequest Request() => new SearchEntityQueryRequest(RequestUrl, Client, requests);
    }

    // ---- Requests: authenticate, then let the tenant folder answer. ----

    public abstract class BaseRequest
    {
        protected BaseRequest(string requestUrl, GraphServiceClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; }

        public GraphServiceClient Client { get; }

        /// <summary>$select, $expand, $orderby, $top as the request would send them.</summary>
        public IDictionary<string, string> QueryOptions { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Builds the HTTP request, has the authentication provider sign it, checks that it carries a bearer
        /// token and returns the tenant and the request path below the client's BaseUrl.
        /// </summary>
        internal async Task<(Tenant tenant, string path)> SendAsync(HttpMethod method, CancellationToken cancellationToken)
        {
            // The token is checked only at this point, so cancelling during authentication or
            // while the tenant folder answers has no effect here, unlike the SDK, which hands the
            // token on to the HTTP send.
            cancellationToken.ThrowIfCancellationRequested();
            var query = string.Join("&", QueryOptions.Select(o => o.Key + "=" + Uri.EscapeDataString(o.Value)));
            // The message never gets a body, even for POST and PUT, so the authentication provider
            // sees only the method, URL and headers; the SDK attaches the serialized request
            // content before the request is authenticated and sent.
            using (var request = new HttpRequestMessage(method, RequestUrl + (query.Length > 0 ? "?" + query : "")))
            {
                await Client.AuthenticationProvider.AuthenticateRequestAsync(request).ConfigureAwait(false);
                var authorization = request.Headers.Authorization;
                if (authorization == null || !string.Equals(authorization.Scheme, "bearer", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(authorization.Parameter))
                {
                    throw ServiceException.Of("InvalidAuthenticationToken", "Access token is empty.");
                }
            }

            if (!RequestUrl.StartsWith(Client.BaseUrl + "/", StringComparison.Ordinal))
            {
                throw ServiceException.Of("invalidRequest", "Invalid request URL " + RequestUrl);
            }

            return (Tenant.Current, RequestUrl.Substring(Client.BaseUrl.Length + 1));
        }

        internal string Option(string name) => QueryOptions.TryGetValue(name, out var value) ? value : null;
    }

    public class UserMessagesCollectionRequest : BaseRequest
    {
        public UserMessagesCollectionRequest(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public UserMessagesCollectionRequest Select(string value) { QueryOptions["$select"] = value; return this; }

        public UserMessagesCollectionRequest Expand(string value) { QueryOptions["$expand"] = value; return this; }

        public UserMessagesCollectionRequest OrderBy(string value) { QueryOptions["$orderby"] = value; return this; }

        public UserMessagesCollectionRequest Top(int value) { QueryOptions["$top"] = value.ToString(); return this; }

        public async Task<CollectionPage<Message>> GetAsync(CancellationToken cancellationToken = default)
        {
            var (tenant, path) = await SendAsync(HttpMethod.Get, cancellationToken).ConfigureAwait(false);
            return tenant.ListMessages(path, Option("$select"), Option("$expand"), Option("$orderby"), Option("$top"));
        }
    }

    public class MessageRequest : BaseRequest
    {
        public MessageRequest(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public MessageRequest Select(string value) { QueryOptions["$select"] = value; return this; }

        /// <summary>Selects the properties that the expression reads, e.g. m => new { m.Subject } selects "subject".</summary>
        public MessageRequest Select(Expression<Func<Message, object>> selectExpression)
        {
            var body = selectExpression.Body is UnaryExpression convert ? convert.Operand : selectExpression.Body;
            var members = body is NewExpression newExpression ? newExpression.Arguments.OfType<MemberExpression>() : new[] { body as MemberExpression };
            // Arguments that are not plain property reads, such as method calls, are dropped
            // silently here, whereas the SDK throws ArgumentException for such a select
            // expression; an expression with no property read ends as an empty $select.
            return Select(string.Join(",", members.Where(m => m != null).Select(m => char.ToLowerInvariant(m.Member.Name[0]) + m.Member.Name.Substring(1))));
        }

        public MessageRequest Expand(string value) { QueryOptions["$expand"] = value; return this; }

        public async Task<Message> GetAsync(CancellationToken cancellationToken = default)
        {
            var (tenant, path) = await SendAsync(HttpMethod.Get, cancellationToken).ConfigureAwait(false);
            return tenant.GetMessage(path, Option("$select"), Option("$expand"));
        }

        /// <summary>The raw response; for a ".../$value" URL its content is the message's MIME text.</summary>
        public async Task<GraphResponse<Message>> GetResponseAsync(CancellationToken cancellationToken = default)
        {
            var (tenant, path) = await SendAsync(HttpMethod.Get, cancellationToken).ConfigureAwait(false);
            return new GraphResponse<Message>(tenant.GetMailContent(path));
        }
    }

    public class AttachmentRequest : BaseRequest
    {
        public AttachmentRequest(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        /// <summary>The raw response; for a ".../$value" URL its content is the attachment's decoded bytes.</summary>
        public async Task<GraphResponse<Attachment>> GetResponseAsync(CancellationToken cancellationToken = default)
        {
            var (tenant, path) = await SendAsync(HttpMethod.Get, cancellationToken).ConfigureAwait(false);
            return new GraphResponse<Attachment>(tenant.GetMailContent(path));
        }
    }

    public class UserTranslateExchangeIdsRequest : BaseRequest
    {
        private readonly IEnumerable<string> inputIds;
        private readonly ExchangeIdFormat targetIdType;
        private readonly ExchangeIdFormat? sourceIdType;

        public UserTranslateExchangeIdsRequest(string requestUrl, GraphServiceClient client, IEnumerable<string> inputIds, ExchangeIdFormat targetIdType, ExchangeIdFormat? sourceIdType)
            : base(requestUrl, client)
        {
            this.inputIds = inputIds;
            this.targetIdType = targetIdType;
            this.sourceIdType = sourceIdType;
        }

        public async Task<CollectionPage<ConvertIdResult>> PostAsync(CancellationToken cancellationToken = default)
        {
            var (tenant, _) = await SendAsync(HttpMethod.Post, cancellationToken).ConfigureAwait(false);
            return tenant.TranslateExchangeIds(inputIds, targetIdType, sourceIdType);
        }
    }

    public class DriveItemRequest : BaseRequest
    {
        public DriveItemRequest(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public async Task<DriveItem> GetAsync(CancellationToken cancellationToken = default)
        {
            var (tenant, path) = await SendAsync(HttpMethod.Get, cancellationToken).ConfigureAwait(false);
            return tenant.GetDriveItem(path);
        }

        public async Task DeleteAsync(CancellationToken cancellationToken = default)
        {
            var (tenant, path) = await SendAsync(HttpMethod.Delete, cancellationToken).ConfigureAwait(false);
            tenant.DeleteDriveItem(path);
        }
    }

    public class DriveItemChildrenCollectionRequest : BaseRequest
    {
        public DriveItemChildrenCollectionRequest(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public async Task<DriveItem> AddAsync(DriveItem driveItem, CancellationToken cancellationToken = default)
        {
            var (tenant, path) = await SendAsync(HttpMethod.Post, cancellationToken).ConfigureAwait(false);
            return tenant.AddChild(path, driveItem);
        }
    }

    public class DriveItemContentRequest : BaseRequest
    {
        public DriveItemContentRequest(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public async Task<Stream> GetAsync(CancellationToken cancellationToken = default, HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            var (tenant, path) = await SendAsync(HttpMethod.Get, cancellationToken).ConfigureAwait(false);
            // completionOption is ignored in this stub; with the SDK it decides whether the HTTP
            // content is read fully before the stream is returned or streamed as it arrives.
            return tenant.ReadDriveFile(path);
        }

        public async Task<T> PutAsync<T>(Stream content, CancellationToken cancellationToken = default, HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
            where T : DriveItem
        {
            var (tenant, path) = await SendAsync(HttpMethod.Put, cancellationToken).ConfigureAwait(false);
            // completionOption is ignored here as well, and the content stream goes straight to
            // the tenant folder rather than into an HTTP PUT body.
            return (T)tenant.WriteDriveFile(path, content);
        }
    }

    public class DriveItemCreateLinkRequest : BaseRequest
    {
        private readonly string type;
        private readonly string scope;

        public DriveItemCreateLinkRequest(string requestUrl, GraphServiceClient client, string type, string scope) : base(requestUrl, client)
        {
            this.type = type;
            this.scope = scope;
        }

        public async Task<Permission> PostAsync(CancellationToken cancellationToken = default)
        {
            var (tenant, path) = await SendAsync(HttpMethod.Post, cancellationToken).ConfigureAwait(false);
            return tenant.CreateLink(path, type, scope);
        }
    }

    public class SharedDriveItemRequest : BaseRequest
    {
        public SharedDriveItemRequest(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public async Task<SharedDriveItem> GetAsync(CancellationToken cancellationToken = default)
        {
            var (tenant, path) = await SendAsync(HttpMethod.Get, cancellationToken).ConfigureAwait(false);
            return tenant.GetSharedDriveItem(path);
        }
    }

    public class SearchEntityQueryRequest : BaseRequest
    {
        private readonly IEnumerable<SearchRequestObject> requests;

        public SearchEntityQueryRequest(string requestUrl, GraphServiceClient client, IEnumerable<SearchRequestObject> requests) : base(requestUrl, client)
        {
            this.requests = requests;
        }

        public async Task<CollectionPage<SearchResponse>> PostAsync(CancellationToken cancellationToken = default)
        {
            var (tenant, _) = await SendAsync(HttpMethod.Post, cancellationToken).ConfigureAwait(false);
            return tenant.Search(requests);
        }
    }

    /// <summary>A raw response of a request, as GetResponseAsync returns it.</summary>
    public class GraphResponse<T>
    {
        private readonly HttpResponseMessage response;

        internal GraphResponse(byte[] content)
        {
            // Always status OK with only the content; the SDK's response wraps the HTTP response
            // that actually came back, with its real status code and headers.
            response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(content) };
        }

        public HttpContent Content => response.Content;

        public HttpResponseMessage ToHttpResponseMessage() => response;
    }
}
