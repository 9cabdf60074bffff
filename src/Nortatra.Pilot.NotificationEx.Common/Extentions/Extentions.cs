using Nortatra.Loodsman.Common;

namespace Nortatra.Pilot.NotificationEx.Common.Extentions
{
    /// <summary>
    /// Encrypts the proxy passwords kept in the add-ons' and bots' settings.
    /// </summary>
    public static class Extentions
    {
        public static string EncryptAes(this string text) => AesEx.EncryptAes(text);

        public static string DecryptAes(this string text) => AesEx.DecryptAes(text);
    }
}
