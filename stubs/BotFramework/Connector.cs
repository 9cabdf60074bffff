// Stand-in for the Bot Framework connector client (Microsoft.Bot.Connector): posts activities to and asks
// members of a conversation at the channel's serviceUrl, as JSON over HTTP.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;
using Newtonsoft.Json;

namespace Microsoft.Bot.Connector
{
    public class ConnectorClient : IDisposable
    {
        public ConnectorClient(Uri baseUri, AppCredentials credentials)
        {
            Conversations = new Conversations(baseUri, credentials);
        }

        public Conversations Conversations { get; }

        // The HTTP client here is shared by every connector, so there is nothing of its own to release.
        public void Dispose()
        {
        }
    }

    public class Conversations
    {
        private static readonly HttpClient Http = new HttpClient();

        private readonly Uri _baseUri;

        private readonly AppCredentials _credentials;

        internal Conversations(Uri baseUri, AppCredentials credentials)
        {
            _baseUri = baseUri;
            _credentials = credentials;
        }

        public async Task SendToConversationAsync(string conversationId, Activity activity, CancellationToken cancellationToken = default)
        {
            // The channel's reply body is dropped here, whereas the real client returns it as a
            // ResourceResponse carrying the new activity's id.
            var request = await CreateRequestAsync(HttpMethod.Post, $"v3/conversations/{Uri.EscapeDataString(conversationId)}/activities");
            request.Content = new StringContent(JsonConvert.SerializeObject(activity, Wire.Settings), Encoding.UTF8, "application/json");
            using (var response = await Http.SendAsync(request, cancellationToken))
            {
                // A failed call throws HttpRequestException in this stub, whereas the real
                // connector client throws ErrorResponseException with the channel's error body.
                response.EnsureSuccessStatusCode();
            }
        }

        internal async Task<T> GetConversationMemberAsync<T>(string conversationId, string userId, CancellationToken cancellationToken)
        {
            var request = await CreateRequestAsync(HttpMethod.Get, $"v3/conversations/{Uri.EscapeDataString(conversationId)}/members/{Uri.EscapeDataString(userId)}");
            using (var response = await Http.SendAsync(request, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync(cancellationToken), Wire.Settings);
            }
        }

        private async Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, string path)
        {
            var baseUri = _baseUri.AbsoluteUri.EndsWith("/") ? _baseUri : new Uri(_baseUri.AbsoluteUri + "/");
            var request = new HttpRequestMessage(method, new Uri(baseUri, path));
            var token = _credentials == null ? null : await _credentials.GetTokenAsync();
            if (!string.IsNullOrEmpty(token) && AppCredentials.IsTrustedServiceUrl(baseUri.AbsoluteUri))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            return request;
        }
    }
}
