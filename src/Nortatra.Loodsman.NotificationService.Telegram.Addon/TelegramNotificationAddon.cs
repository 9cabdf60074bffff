/*
 * A MEF-exported notification add-on that forwards each notification message to a bot web service.
 * Notify reloads settings on every call and builds an HttpClientHandler with an optional proxy
 * taken from those settings. It then runs three requests in order: it fetches a key string, posts
 * a fresh session key encrypted with that key, and posts the serialized message encrypted with the
 * session key. Failures inside the exchange are logged, not thrown.
 */
using System;
using System.ComponentModel.Composition;
using System.Net;
using System.Net.Http;
using System.Text;
using Nortatra.Loodsman.Common;
using Nortatra.Loodsman.NotificationService.Common;
using Nortatra.Loodsman.NotificationService.Common.Models;
using Nortatra.Loodsman.NotificationService.Common.Utils;
using Nortatra.Loodsman.NotificationService.Telegram.Addon.Models;
using Nortatra.Loodsman.NotificationService.Telegram.Addon.Providers;

namespace Nortatra.Loodsman.NotificationService.Telegram.Addon
{
    [Export(typeof(INotificationAddon))]
    public class TelegramNotificationAddon : INotificationAddon
    {
        private INotificationServiceLogger _logger;
        private IAddonSettingsProvider _addonSettingsProvider;

        [ImportingConstructor]
        public TelegramNotificationAddon(INotificationServiceLogger notificationServiceLogger)
        {
            _logger = notificationServiceLogger;
            _addonSettingsProvider = new AddonSettingsProvider();
        }

        public string Name => "TelegramNotificationAddon";

        public async void Notify(NotificationMessage notificationMessage)
        {
            // Settings are read on each call, so edits saved from the editor apply to the next
            // message.
            var settings = _addonSettingsProvider.GetSettings();
            if (settings == null)
            {
                _logger.Info("Settings is null");
                return;
            }

            try
            {
                var message = SerializeUtil.SerializeToString(notificationMessage);
                // The proxy starts off and is turned on only when SetProxy finds an enabled proxy
                // with an address. All three requests of this call share one cookie container.
                using (var handler = new HttpClientHandler() { UseCookies = true, CookieContainer = new CookieContainer(), UseProxy = false })
                {
                    SetProxy(settings, handler);
                    // Passing false stops the client from disposing the handler; the outer using
                    // disposes it.
                    using (var client = new HttpClient(handler, false))
                    {
                        var response = await client.GetAsync(settings.BotUrl + "/api/notify/key");
                        response.EnsureSuccessStatusCode();
                        var rsa = await response.Content.ReadAsStringAsync();
                        // A new GUID string serves as the symmetric key for this one message.
                        var skey = Guid.NewGuid().ToString();
                        // The session key is encrypted with the key text the server returned and
                        // posted before the message body, which is encrypted with that same
                        // session key.
                        var keyData = RSAUtils.Encrypt(skey, rsa);
                        // Each body is sent as the UTF-16 bytes of the string.
                        using (ByteArrayContent content = new ByteArrayContent(Encoding.Unicode.GetBytes(keyData)))
                            (await client.PostAsync(settings.BotUrl + "/api/notify/key", content)).EnsureSuccessStatusCode();
                        string code = AesEx.EncryptAes(message, skey);
                        using (ByteArrayContent content = new ByteArrayContent(Encoding.Unicode.GetBytes(code)))
                            (await client.PostAsync(settings.BotUrl + "/api/notify", content)).EnsureSuccessStatusCode();
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public void SetProxy(IWebProxy proxy, HttpClientHandler handler)
        {
            // Returns early when the handler already holds this proxy object, and a null proxy
            // turns proxying off. Expect100Continue is set on ServicePointManager, so it applies
            // to the whole process, not just this handler.
            if (handler.Proxy == proxy)
                return;

            // If proxy == null then do not use
            // any proxy, if it's not null then use it
            handler.UseProxy = proxy != null;

            // This will turn Expect: 100-Continue header from being sent across the
            // network which seems to cause problems with some proxies
            ServicePointManager.Expect100Continue = !handler.UseProxy;

            if (!handler.UseProxy)
                return;

            handler.Proxy = proxy;
        }

        private void SetProxy(AddonSettings addonSettings, HttpClientHandler handler)
        {
            // With the proxy disabled or its address empty, nothing is changed and the handler
            // keeps UseProxy false.
            if (!addonSettings.UseProxy)
                return;

            if (string.IsNullOrEmpty(addonSettings.ProxyAddress))
                return;

            var webProxy = new WebProxy(addonSettings.ProxyAddress, addonSettings.ProxyPort);

            if (addonSettings.ProxyAuthRequired)
            {
                // A user name equal to the current Windows identity uses the process's own
                // credentials, and no password is decrypted. Any other name gets an explicit
                // credential built with the decrypted stored password.
                if (IsDomainUser(addonSettings.ProxyUser))
                {
                    webProxy.UseDefaultCredentials = true;
                }
                else
                {
                    webProxy.Credentials = new NetworkCredential(
                        addonSettings.ProxyUser, AesEx.DecryptAes(addonSettings.ProxySecurePassword));
                }
            }

            SetProxy(webProxy, handler);
        }

        public bool IsDomainUser(string userName)
        {
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            // Returns false when either side is null. Otherwise it compares the name with the
            // running identity's full name, ignoring case.
            return identity != null && userName != null &&
                   string.Equals(userName, identity.Name, StringComparison.InvariantCultureIgnoreCase);
        }

    }
}
