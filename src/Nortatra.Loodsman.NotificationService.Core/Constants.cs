namespace Nortatra.Loodsman.NotificationService.Core
{
    /// <summary>
    /// Folder names are joined under the common application data folder to build the log and settings
    /// paths.
    /// </summary>
    public class Constants
    {
        public const string MANUFACTURE_FOLDER = "Nortatra";
        public const string APP_FOLDER = "Loodsman.NotificationService";
        public const string SERVICE_NAME = "LoodsmanMessаngers";
        public const string SETTINGS_FILENAME = "Nortatra.Loodsman.NotificationService.Settings.xml";
    }
}
