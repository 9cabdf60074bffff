// Stand-in for the Bot Framework sign-in (Microsoft.Bot.Connector.Authentication): there is no sign-in
// service here, so no token is fetched; it only keeps the service URLs the bot trusts.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Microsoft.Bot.Connector.Authentication
{
    public abstract class AppCredentials
    {
        private static readonly ConcurrentDictionary<string, bool> TrustedHosts = new ConcurrentDictionary<string, bool>();

        public static void TrustServiceUrl(string serviceUrl)
        {
            TrustedHosts[new Uri(serviceUrl).Authority] = true;
        }

        public static bool IsTrustedServiceUrl(string serviceUrl)
        {
            return TrustedHosts.ContainsKey(new Uri(serviceUrl).Authority);
        }

        public abstract Task<string> GetTokenAsync(bool forceRefresh = false);
    }

    public class MicrosoftAppCredentials : AppCredentials
    {
        public MicrosoftAppCredentials(string appId, string password)
        {
            MicrosoftAppId = appId;
            MicrosoftAppPassword = password;
        }

        public string MicrosoftAppId { get; }

        public string MicrosoftAppPassword { get; }

        /// <summary>No sign-in service here: an empty token, so requests go without one.</summary>
        public override Task<string> GetTokenAsync(bool forceRefresh = false)
        {
            return Task.FromResult(string.Empty);
        }
    }
}
