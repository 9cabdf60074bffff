using System;
using System.ComponentModel.Composition;
using System.Net;
using System.Net.Http;
using NLog;

using Nortatra.Pilot.NotificationEx.Common;
using Nortatra.Pilot.NotificationEx.Common.Extentions;
using Nortatra.Pilot.NotificationEx.Common.Utils;
using Nortatra.Pilot.NotificationEx.Telegram.Addon.Models;
using Nortatra.Pilot.NotificationEx.Telegram.Addon.Providers;

namespace Nortatra.Pilot.NotificationEx.Telegram.Addon
{
	/// <summary>
	/// Exported through MEF as an INotificationExAddon. Settings are re-read on every notification,
	/// so file edits take effect without a restart.
	/// </summary>
	[Export(typeof(INotificationExAddon))]
	public class TelegramNotificationAddon: INotificationExAddon
	{
		private HttpClientHandler _handler;
		private HttpClient _client;
		private string _proxySettings;
		private Logger _logger;

		private IAddonSettingsProvider _addonSettingsProvider;

		[ImportingConstructor]
		public TelegramNotificationAddon()
		{
			_logger = LogManager.GetCurrentClassLogger();
			_addonSettingsProvider = new AddonSettingsProvider();

			_handler = new HttpClientHandler()
			{
				UseCookies = true,
				CookieContainer = new CookieContainer(),
				UseProxy = false
			};
			// Passing false leaves the handler undisposed when the client is disposed; both live
			// until the proxy changes.
			_client = new HttpClient(_handler, false);

			_logger.Info(" Start successfuly");
		}

		public void SetProxy(IWebProxy proxy)
		{
			// A repeat call with the same proxy instance changes nothing. Null turns proxying off.
			if (_handler.Proxy == proxy) return;
			// A handler that has sent a request takes no new proxy, so the new one gets its own
			// handler, with the same cookies.
			_handler = new HttpClientHandler { UseCookies = true, CookieContainer = _handler.CookieContainer };
			_client = new HttpClient(_handler, false);
			_handler.UseProxy = proxy != null;
			// This sets a process-wide flag: Expect: 100-continue is off whenever a proxy is in
			// use and on when none is.
			ServicePointManager.Expect100Continue = !_handler.UseProxy;
			if (!_handler.UseProxy) return;
			_handler.Proxy = proxy;
		}

		private void SetProxy(AddonSettings addonSettings)
		{
			// An empty ProxyAddress keeps whatever proxy state was set earlier.
			if (String.IsNullOrEmpty(addonSettings.ProxyAddress)) return;
			// The same settings keep their proxy, and the handler that has already used it.
			var proxySettings = string.Join(":", addonSettings.ProxyAddress, addonSettings.ProxyPort, addonSettings.ProxyAuthRequired, addonSettings.ProxyUser, addonSettings.ProxySecurePassword);
			if (proxySettings == _proxySettings) return;

			var proxy = new WebProxy(addonSettings.ProxyAddress, addonSettings.ProxyPort);

			if (addonSettings.ProxyAuthRequired)
			{
				// The stored password is encrypted and is decrypted only when credentials are
				// built.
				proxy.Credentials = new NetworkCredential(addonSettings.ProxyUser, addonSettings.ProxySecurePassword.DecryptAes());
			}

			SetProxy(proxy);
			_proxySettings = proxySettings;
		}

		public string Name => "TelegramNotificationAddon";

		/// <summary>
		/// async void: callers cannot await or observe failures, so every error past loading
		/// settings is logged here.
		/// </summary>
		public async void Notify(NotificationMessage notificationMessage)
		{
			var settings = _addonSettingsProvider.GetSettings();
			if (settings == null)
			{
				_logger.Info("Settings is null");
				return;
			}

            try
			{
				SetProxy(settings);

				// This changes the caller's message object, not a copy.
				if (settings.UseComment)
					notificationMessage.User.Phone = notificationMessage.User.Comment;

				var data = NotificationMessageToByteArrayUtil.ConvertToByteArray(notificationMessage);
				using (var content = new ByteArrayContent(data))
				{
					// The response status is not checked; only thrown exceptions reach the log.
					await _client.PostAsync(settings.BotUrl + "/api/notify", content);
				}

			}
			catch (Exception ex)
			{
				_logger.Error(ex);
			}
		}
	}
}
