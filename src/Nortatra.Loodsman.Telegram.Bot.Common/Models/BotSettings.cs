namespace Nortatra.Loodsman.Telegram.Bot.Common.Models
{
    /// <summary>
    /// Stored as the "Telegram" section of appsettings.json; property names are the JSON keys.
    /// </summary>
    public class BotSettings
    {
        public string Token { get; set; }
        public string ProxyAddress { get; set; }
        public int ProxyPort { get; set; }
        public bool UseProxy { get; set; }
        public bool ProxyAuthRequired { get; set; }
        public string ProxyUser { get; set; }
        /// <summary>
        /// Written to the file exactly as held here.
        /// </summary>
        public string ProxySecurePassword { get; set; }
        public int ListenPort { get; set; }
        /// <summary>
        /// Address of the Bot API server; empty means Telegram's own server.
        /// </summary>
        public string BaseUrl { get; set; }
    }
}
