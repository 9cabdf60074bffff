using System;

namespace Nortatra.Loodsman.NotificationService.Telegram.Addon.Models
{

    /// <summary>
    /// Параметры плагина TelegramNotificationAddon
    /// </summary>
    [Serializable]
    public class AddonSettings
    {
        /// <summary>
        /// URL телеграмм бота
        /// </summary>
        public string BotUrl { get; set; }

        /// <summary>
        /// Адресс прокси
        /// </summary>
        public string ProxyAddress { get; set; }

        /// <summary>
        /// Порт прокси
        /// </summary>
        public int ProxyPort { get; set; }

        /// <summary>
        /// Использовать прокси
        /// </summary>
        public bool UseProxy { get; set; }
        
        /// <summary>
        /// Требуется авторизация на прокси
        /// </summary>
        public bool ProxyAuthRequired { get; set; }

        /// <summary>
        /// Ползователь прокси
        /// </summary>
        public string ProxyUser { get; set; }

        /// <summary>
        /// Защищенный пароль прокси
        /// </summary>
        public string ProxySecurePassword { get; set; }
    }
}
