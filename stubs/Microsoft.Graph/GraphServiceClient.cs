// Stand-in for the Microsoft Graph client library v4 (Microsoft.Graph / Microsoft.Graph.Core), whose
// request-builder API is not served here. Only the members the manager's Downloader calls: searching
// the signed-in user's OneDrive and downloading an item's content. It does the two Graph REST calls
// over HttpClient; the base address is the appSetting "GraphBaseUrl" (default: the Graph v1.0 service),
// so a run can point it at the server stand-in.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public delegate Task AuthenticateRequestAsyncDelegate(HttpRequestMessage request);

    /// <summary>Authenticates each request by the delegate it was given (e.g. a bearer header).</summary>
    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        public DelegateAuthenticationProvider(AuthenticateRequestAsyncDelegate authenticateRequestAsyncDelegate)
        {
            AuthenticateRequestAsyncDelegate = authenticateRequestAsyncDelegate;
        }

        public AuthenticateRequestAsyncDelegate AuthenticateRequestAsyncDelegate { get; set; }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            return AuthenticateRequestAsyncDelegate(request);
        }
    }

    /// <summary>Sends the requests; only null (the default HttpClient) is passed here.</summary>
    public interface IHttpProvider
    {
    }

    public class GraphServiceClient
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// The httpProvider argument is ignored and the base address comes from appSettings, where
        /// the library uses the provider and takes the base URL as an argument.
        /// </summary>
        public GraphServiceClient(IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider = null)
        {
            BaseUrl = (ConfigurationManager.AppSettings["GraphBaseUrl"] ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');
            AuthenticationProvider = authenticationProvider;
        }

        public string BaseUrl { get; set; }
        public IAuthenticationProvider AuthenticationProvider { get; set; }

        public UserRequestBuilder Me => new UserRequestBuilder(BaseUrl + "/me", this);

        /// <summary>Sends an authenticated GET and returns the successful response.</summary>
        internal async Task<HttpResponseMessage> GetAsync(string url)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (AuthenticationProvider != null)
            {
                await AuthenticationProvider.AuthenticateRequestAsync(request).ConfigureAwait(false);
            }
            var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Failure gives a ServiceException carrying only a message, where the library's
                // also carries the Graph Error and StatusCode.
                throw new ServiceException(string.Format("Graph request {0} failed: {1} {2}", url, (int)response.StatusCode, response.ReasonPhrase));
            }
            return response;
        }
    }

    public class ServiceException : Exception
    {
        public ServiceException(string message) : base(message)
        {
        }
    }

    public abstract class BaseRequestBuilder
    {
        protected BaseRequestBuilder(string requestUrl, GraphServiceClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; }
        public GraphServiceClient Client { get; }
    }

    public class UserRequestBuilder : BaseRequestBuilder
    {
        public UserRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client)
        {
        }

        public DriveRequestBuilder Drive => new DriveRequestBuilder(RequestUrl + "/drive", Client);
    }

    public class DriveRequestBuilder : BaseRequestBuilder
    {
        public DriveRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client)
        {
        }

        public DriveItemRequestBuilder Root => new DriveItemRequestBuilder(RequestUrl + "/root", Client);

        public DriveItemsCollectionRequestBuilder Items => new DriveItemsCollectionRequestBuilder(RequestUrl + "/items", Client);
    }

    public class DriveItemsCollectionRequestBuilder : BaseRequestBuilder
    {
        public DriveItemsCollectionRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client)
        {
        }

        public DriveItemRequestBuilder this[string id] => new DriveItemRequestBuilder(RequestUrl + "/" + Uri.EscapeDataString(id), Client);
    }

    public class DriveItemRequestBuilder : BaseRequestBuilder
    {
        public DriveItemRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client)
        {
        }

        public DriveItemSearchRequestBuilder Search(string q = null)
        {
            return new DriveItemSearchRequestBuilder(RequestUrl + "/search(q='" + Uri.EscapeDataString((q ?? "").Replace("'", "''")) + "')", Client);
        }

        public DriveItemContentRequestBuilder Content => new DriveItemContentRequestBuilder(RequestUrl + "/content", Client);
    }

    public class DriveItemSearchRequestBuilder : BaseRequestBuilder
    {
        public DriveItemSearchRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client)
        {
        }

        public DriveItemSearchRequest Request()
        {
            return new DriveItemSearchRequest(RequestUrl, Client);
        }
    }

    /// <summary>GET .../search(q='...'): the items of the answer's "value" array.</summary>
    public class DriveItemSearchRequest : BaseRequestBuilder
    {
        public DriveItemSearchRequest(string requestUrl, GraphServiceClient client) : base(requestUrl, client)
        {
        }

        public async Task<IDriveItemSearchCollectionPage> GetAsync()
        {
            using (var response = await Client.GetAsync(RequestUrl).ConfigureAwait(false))
            {
                var json = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                // Only the first page is read; the library's page also offers NextPageRequest for
                // further results.
                var page = new DriveItemSearchCollectionPage();
                foreach (var item in (JArray)json["value"] ?? new JArray())
                {
                    page.Add(item.ToObject<DriveItem>());
                }
                return page;
            }
        }
    }

    public class DriveItemContentRequestBuilder : BaseRequestBuilder
    {
        public DriveItemContentRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client)
        {
        }

        public DriveItemContentRequest Request()
        {
            return new DriveItemContentRequest(RequestUrl, Client);
        }
    }

    /// <summary>GET .../items/{id}/content: the file's bytes (the redirect to them is followed).</summary>
    public class DriveItemContentRequest : BaseRequestBuilder
    {
        public DriveItemContentRequest(string requestUrl, GraphServiceClient client) : base(requestUrl, client)
        {
        }

        public async Task<Stream> GetAsync()
        {
            var response = await Client.GetAsync(RequestUrl).ConfigureAwait(false);
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }
    }

    public interface IDriveItemSearchCollectionPage : IList<DriveItem>
    {
    }

    public class DriveItemSearchCollectionPage : List<DriveItem>, IDriveItemSearchCollectionPage
    {
    }

    /// <summary>
    /// Only Id is mapped, where the library's DriveItem carries the whole item resource.
    /// </summary>
    public class DriveItem
    {
        public string Id { get; set; }
    }
}
