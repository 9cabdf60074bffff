/*
 * Holds the addon's saved settings: the bot address, an optional proxy with its credentials, and a
 * flag that swaps in the user's comment for their email.
 */
using System;

namespace Nortatra.Pilot.NotificationEx.Teams.Addon.Models
{
    [Serializable]
    public class AddonSettings
    {
 		public string BotUrl { get; set; }
		public string ProxyAddress { get; set; }
		public int ProxyPort { get; set; }
		public bool ProxyAuthRequired { get; set; }
		public string ProxyUser { get; set; }
		/// <summary>
		/// Stored encrypted; the addon decrypts it with DecryptAes only when it builds proxy
		/// credentials.
		/// </summary>
		public string ProxySecurePassword { get; set; }
		public bool UseComment		{ get; set; }

	}
}
