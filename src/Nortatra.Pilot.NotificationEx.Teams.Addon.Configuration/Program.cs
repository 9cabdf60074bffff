/*
 * Prompts on the console for a bot URL, whether to use the comment user field, and optional proxy
 * settings, then stores them in one AddonSettings object. Main asks the questions in a fixed
 * order, and each yes/no or port question repeats until it gets an accepted answer. Proxy address
 * and port are asked only when a proxy is required, and user and password only when proxy
 * authentication is required. The password is read masked and passed through EncryptAes before it
 * is stored. Each of the three branches ends with one SaveSettings call, which hands the object to
 * AddonSettingsProvider.
 */
using Nortatra.Pilot.NotificationEx.Common.Extentions;
using Nortatra.Pilot.NotificationEx.Teams.Addon.Models;
using Nortatra.Pilot.NotificationEx.Teams.Addon.Providers;
using System;

namespace Nortatra.Pilot.NotificationEx.Teams.Addon.Configuration
{
    class Program
    {
        static void Main(string[] args)
        {
            // read settings
            var addonSettings = new AddonSettings();
            addonSettings.BotUrl = GetProperty("Bot URL: ");
            // Accepts y or n in any case and asks again on anything else; UseComment is set only
            // on y, so n leaves its default value.
            while (true)
            {
                string answer = GetProperty("Use 'comment' user field [y/n]: ");
                if (answer.Equals("y", StringComparison.OrdinalIgnoreCase))
                {
                    addonSettings.UseComment = true;
                    break;
                }
                else if (answer.Equals("n", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }

            string set;
            while (true)
            {
                set = GetProperty("Proxy required [y/n]: ");
                if (set.Equals("y", StringComparison.OrdinalIgnoreCase) || set.Equals("n", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }
            bool proxyRequired = set.Equals("y", StringComparison.OrdinalIgnoreCase);

            if (!proxyRequired)
            {
                // without proxy
                SaveSettings(addonSettings);
            }
            else
            {
                // with proxy
                addonSettings.ProxyAddress = GetProperty("Proxy address: ");

                // Asks again until the text parses as an int, so "8080" gives 8080 and "80a"
                // repeats the prompt.
                while (true)
                {
                    string proxyPort = GetProperty("Proxy port: ");
                    if (int.TryParse(proxyPort, out int port))
                    {
                        addonSettings.ProxyPort = port;
                        break;
                    }
                }
                while (true)
                {
                    set = GetProperty("Proxy authentication required [y/n]: ");
                    if (set.Equals("y", StringComparison.OrdinalIgnoreCase) || set.Equals("n", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                }
                addonSettings.ProxyAuthRequired = set.Equals("y", StringComparison.OrdinalIgnoreCase);

                if (!addonSettings.ProxyAuthRequired)
                {
                    // without proxy auth
                    SaveSettings(addonSettings);
                }
                else
                {
                    // with proxy auth
                    addonSettings.ProxyUser = GetProperty("Proxy user: ");
                    // Only the EncryptAes result is assigned to the settings, so the typed
                    // password is not stored in addonSettings as plain text.
                    addonSettings.ProxySecurePassword = GetPasswordProperty("Proxy password: ").EncryptAes();

                    SaveSettings(addonSettings);
                }
            }
        }

        /// <summary>
        /// Save settings to storage
        /// </summary>
        private static void SaveSettings(AddonSettings addonSettings)
        {
            // Any exception from storing is caught and only its message is printed, so the
            // "Settings saved" line and the key wait are skipped.
            try
            {
                AddonSettingsProvider addonSettingsProvider = new AddonSettingsProvider();
                addonSettingsProvider.SaveSettings(addonSettings);

                Console.WriteLine("");
                Console.WriteLine("Settings saved");
                // Waits for a key so the confirmation stays visible before Main returns and the
                // program ends.
                Console.ReadKey();
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
            }
        }

        /// <summary>
        /// Get value from console
        /// </summary>
        private static string GetProperty(string text)
        {
            Console.Write(text);
            return Console.ReadLine();
        }

        /// <summary>
        /// Get password value from console
        /// </summary>
        private static string GetPasswordProperty(string text)
        {
            Console.Write(text);
            string pass = string.Empty;
            ConsoleKey key;
            // Reads keys until Enter; Enter's key char is a control character, so it is never
            // appended to the password.
            do
            {
                // intercept: true stops the typed key from echoing, so only asterisks appear.
                var keyInfo = Console.ReadKey(intercept: true);
                key = keyInfo.Key;

                // Backspace on an empty buffer does nothing. Otherwise "\b \b" moves back, blanks
                // the asterisk and moves back again, and pass[0..^1] drops the last character, so
                // "abc" becomes "ab".
                if (key == ConsoleKey.Backspace && pass.Length > 0)
                {
                    Console.Write("\b \b");
                    pass = pass[0..^1];
                }
                else if (!char.IsControl(keyInfo.KeyChar))
                {
                    Console.Write("*");
                    pass += keyInfo.KeyChar;
                }
            } while (key != ConsoleKey.Enter);

            return pass;
        }
    }
}
