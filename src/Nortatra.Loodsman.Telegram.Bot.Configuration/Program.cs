/*
 * Console wizard that asks for bot settings, fills a BotSettings object step by step and writes it
 * out through SettingsUtils.TrySaveSettings. The token and listen port are always asked. Answering
 * "n" to either proxy question saves at once and leaves the later proxy fields at their defaults,
 * so every path ends in one SaveSettings call. The proxy password is typed with masked input and
 * stored only after EncryptAes.
 */
using Nortatra.Loodsman.Common;
using Nortatra.Loodsman.Telegram.Bot.Common.Models;
using Nortatra.Loodsman.Telegram.Bot.Common.Utils;
using System;

namespace Nortatra.Loodsman.Telegram.Bot.Configuration
{
    /// <summary>
    /// Программа конфигурации приложения Telegram Bot
    /// </summary>
    class Program
    {
        private const string SETTINGS_FILE = "appsettings.json";

        static void Main(string[] args)
        {
            var botSettings = new BotSettings();

            // Provider
            botSettings.Token = GetProperty("Token: ");
            int listenPort;
            // Repeats the prompt until the input parses as an int; a reply such as "80a" just asks
            // again with no message.
            while (!int.TryParse(GetProperty("Listen port: "), out listenPort)) { }
            botSettings.ListenPort = listenPort;

            // Proxy
            string proxyRequired;
            // Only "y" or "n", in any letter case, ends this loop.
            while (true)
            {
                proxyRequired = GetProperty("Proxy required [y/n]: ");
                if (proxyRequired.Equals("y", StringComparison.OrdinalIgnoreCase)
                    || proxyRequired.Equals("n", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }
            // The loop admits only y or n, so this branch is the "n" answer.
            if (!proxyRequired.Equals("y", StringComparison.OrdinalIgnoreCase))
            {
                SaveSettings(botSettings);
                return;
            }
            botSettings.UseProxy = true;
            botSettings.ProxyAddress = GetProperty("Proxy address: ");
            int proxyPort;
            while (!int.TryParse(GetProperty("Proxy port: "), out proxyPort)) { }
            botSettings.ProxyPort = proxyPort;
            string proxyAuthRequired;
            while (true)
            {
                proxyAuthRequired = GetProperty("Proxy authentication required [y/n]: ");
                if (proxyAuthRequired.Equals("y", StringComparison.OrdinalIgnoreCase)
                    || proxyAuthRequired.Equals("n", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }
            if (!proxyAuthRequired.Equals("y", StringComparison.OrdinalIgnoreCase))
            {
                SaveSettings(botSettings);
                return;
            }
            botSettings.ProxyAuthRequired = true;
            botSettings.ProxyUser = GetProperty("Proxy user: ");
            // The password is encrypted before assignment, so the settings object never holds it
            // as plain text.
            botSettings.ProxySecurePassword = GetPasswordProperty("Proxy password: ").EncryptAes();

            SaveSettings(botSettings);
        }

        private static void SaveSettings(BotSettings botSettings)
        {
            Exception ex = null;
            // On failure the exception message is shown, and both paths wait for a key so the
            // window stays open.
            if (!SettingsUtils.TrySaveSettings(botSettings, out ex))
            {
                Console.WriteLine(ex.Message);
                Console.ReadKey();
                return;
            }

            Console.WriteLine("");
            Console.WriteLine("Settings saved");
            Console.ReadKey();
        }

        private static string GetProperty(string text)
        {
            Console.Write(text);
            return Console.ReadLine();
        }

        private static string GetPasswordProperty(string text)
        {
            Console.Write(text);
            string pass = string.Empty;
            ConsoleKey key;
            do
            {
                // intercept: true stops the key from echoing, so only "*" appears.
                var keyInfo = Console.ReadKey(intercept: true);
                key = keyInfo.Key;

                if (key == ConsoleKey.Backspace && pass.Length > 0)
                {
                    // Moves back, overwrites the asterisk with a space and moves back again;
                    // backspace on an empty password does nothing.
                    Console.Write("\b \b");
                    pass = pass[0..^1];
                }
                else if (!char.IsControl(keyInfo.KeyChar))
                {
                    // Control keys, Enter included, are neither echoed nor added, so Enter only
                    // ends the loop.
                    Console.Write("*");
                    pass += keyInfo.KeyChar;
                }
            } while (key != ConsoleKey.Enter);

            return pass;
        }
    }
}
