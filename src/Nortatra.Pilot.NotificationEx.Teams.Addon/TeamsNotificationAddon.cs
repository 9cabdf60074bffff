/*
 * Posts each notification message as raw bytes to the Teams bot over HTTP, and MEF exports it as
 * an INotificationExAddon. Notify reads the settings afresh on every call, applies any configured
 * proxy, and can copy the user's comment into the email field. It then converts the message and
 * posts it to BotUrl plus /api/notify. The HttpClient and its handler are shared across calls and
 * replaced only when a different proxy is applied.
 */
using System;
using System.ComponentModel.Composition;
using System.Net;
using System.Net.Http;
using NLog;
using Nortatra.Pilot.NotificationEx.Common;
using Nortatra.Pilot.NotificationEx.Common.Extentions;
using Nortatra.Pilot.NotificationEx.Common.Utils;
using Nortatra.Pilot.NotificationEx.Teams.Addon.Models;
using Nortatra.Pilot.NotificationEx.Teams.Addon.Providers;

namespace Nortatra.Pilot.NotificationEx.Teams.Addon
{
    [Export(typeof(INotificationExAddon))]
    public	class TeamsNotificationAddon : INotificationExAddon
    {
	    private HttpClientHandler _handler;
	    private HttpClient _client;
	    /// <summary>
	    /// The colon-joined proxy settings last applied; it is null until a proxy is first set, so
	    /// equal settings on later calls reuse the current handler.
	    /// </summary>
	    private string _proxySettings;
        private IAddonSettingsProvider _addonSettingsProvider;
        private Logger _logger=LogManager.GetCurrentClassLogger();
        [ImportingConstructor]
        public TeamsNotificationAddon()
        {
	        _addonSettingsProvider=new AddonSettingsProvider();
			_handler = new HttpClientHandler
            {
	            UseCookies = true,
	            CookieContainer = new CookieContainer(),
	            UseProxy = false,
            };
            _client = new HttpClient(_handler, false);
            _logger.Info(" Start successfuly");
        }
		public void SetProxy(IWebProxy proxy)
		{
			if (_handler.Proxy == proxy) return;
			// A handler that has sent a request takes no new proxy, so the new one gets its own
			// handler, with the same cookies.
			_handler = new HttpClientHandler { UseCookies = true, CookieContainer = _handler.CookieContainer };
			_client = new HttpClient(_handler, false);
			_handler.UseProxy = proxy != null;
			// Expect100Continue is a static ServicePointManager setting, so it changes for the
			// whole process, not just this client.
			ServicePointManager.Expect100Continue = !_handler.UseProxy;
			// On null no proxy is set.
			if (!_handler.UseProxy) return;
			_handler.Proxy = proxy;
		}

		private void SetProxy(AddonSettings addonSettings)
		{
			// An empty address leaves whatever proxy is already set in place.
			if (string.IsNullOrEmpty(addonSettings.ProxyAddress)) return;
			// The same settings keep their proxy, and the handler that has already used it.
			string proxySettings = string.Join(":", addonSettings.ProxyAddress, addonSettings.ProxyPort, addonSettings.ProxyAuthRequired, addonSettings.ProxyUser, addonSettings.ProxySecurePassword);
			if (proxySettings == _proxySettings) return;
			WebProxy proxy = new WebProxy(addonSettings.ProxyAddress, addonSettings.ProxyPort);
			if (addonSettings.ProxyAuthRequired)
			{
				proxy.Credentials = new NetworkCredential(addonSettings.ProxyUser, addonSettings.ProxySecurePassword.DecryptAes());
			}
			SetProxy(proxy);
			_proxySettings = proxySettings;
		}

		public	string Name
        {
            get
            {
                return "TeamsNotificationAddon";
            }
        }
        /// <summary>
        /// Being async void, callers can't await it; failures inside the try are logged, not
        /// thrown.
        /// </summary>
        public async	void Notify(NotificationMessage notificationMessage)
        {
	        AddonSettings settings = _addonSettingsProvider.GetSettings();
			if (settings == null)
			{
	            _logger.Info("Settings is null");
				return; 
			}

			try
			{
				SetProxy(settings);
				// This changes the caller's message object itself.
				if (settings.UseComment) notificationMessage.User.Email = notificationMessage.User.Comment;
				byte[] data = NotificationMessageToByteArrayUtil.ConvertToByteArray(notificationMessage);
				using (ByteArrayContent byteArrayContent = new ByteArrayContent(data))
				{
					// The path is appended to BotUrl as it stands, with no separator added.
					await _client.PostAsync(settings.BotUrl + "/api/notify", byteArrayContent);
				}
            }
			catch (Exception e)
			{
		        _logger.Error(e);
			}

        }
	}
}
