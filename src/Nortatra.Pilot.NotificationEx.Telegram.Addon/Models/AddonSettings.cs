/*
 * Serializable add-on settings: bot address, optional proxy with credentials, and a comment flag.
 */
using System;

namespace Nortatra.Pilot.NotificationEx.Telegram.Addon.Models
{
	[Serializable]
	public class AddonSettings
	{
		public string BotUrl { get; set; }
		public string ProxyAddress { get; set; } = null;
		public int ProxyPort { get; set; } = 0;
		public bool ProxyAuthRequired { get; set; } = false;
		public string ProxyUser { get; set; } = null;
		/// <summary>
		/// Kept encrypted; DecryptAes turns it into the proxy password.
		/// </summary>
		public string ProxySecurePassword { get; set; } = null;
		public bool UseComment { get; set; } = false;
	}
}
