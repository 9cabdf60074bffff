namespace Nortatra.Pilot.Telegram.Bot.Models
{
    /// <summary>
    /// The "Telegram" section of appsettings.json, written by the configuration console.
    /// </summary>
    public class BotSettings
    {
        public string Token { get; set; }
        public int ListenPort { get; set; }
        public string ProxyAddress { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUser { get; set; }
        /// <summary>
        /// Holds the encrypted form, not plain text.
        /// </summary>
        public string ProxySecurePassword { get; set; }
        /// <summary>
        /// Bot API server; empty means Telegram's own.
        /// </summary>
        public string BaseUrl { get; set; }
    }
}
