/*
 * Prompts at the console for Telegram bot settings and writes them into the "Telegram" section of
 * appsettings.json next to the running assembly. Main asks its questions in a fixed order and
 * stops early when the proxy or proxy authentication is declined. Each of those exits, like the
 * normal end, goes through SaveSettings. The proxy password is read masked and passed through
 * EncryptAes, and only that result is stored.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nortatra.Pilot.Telegram.Bot.Models;
using Nortatra.Pilot.NotificationEx.Common.Extentions;
using System;
using System.IO;
using System.Reflection;

namespace Nortatra.Pilot.Telegram.Bot.Configuration
{
    class Program
    {
        private const string SETTINGS_FILE = "appsettings.json";

        static void Main(string[] args)
        {
            BotSettings telegramSettings = new BotSettings();
            telegramSettings.Token = GetProperty("Token: ");

            int listenPort;
            // Repeats the prompt until the input parses as an int; any int, including 0 or
            // negative, is accepted.
            while (!int.TryParse(GetProperty("Listen port: "), out listenPort)) { }
            telegramSettings.ListenPort = listenPort;

            string isProxy;
            // Repeats until the answer is "y" or "n" in either case, so "Y" is accepted.
            do
            {
                isProxy = GetProperty("Proxy required [y/n]: ");
            }
            while (!isProxy.Equals("y", StringComparison.OrdinalIgnoreCase) && !isProxy.Equals("n", StringComparison.OrdinalIgnoreCase));

            // On "n" only the token and listen port are saved; proxy fields keep the BotSettings
            // defaults.
            if (!isProxy.Equals("y", StringComparison.OrdinalIgnoreCase))
            {
                SaveSettings(telegramSettings);

                return;
            }

            telegramSettings.ProxyAddress = GetProperty("Proxy address: ");
            int proxyPort;
            while (!int.TryParse(GetProperty("Proxy port: "), out proxyPort)) { }
            telegramSettings.ProxyPort = proxyPort;

            string isProxyAuthentication;
            do
            {
                isProxyAuthentication = GetProperty("Proxy authentication required [y/n]: ");
            }
            while (!isProxyAuthentication.Equals("y", StringComparison.OrdinalIgnoreCase) && !isProxyAuthentication.Equals("n", StringComparison.OrdinalIgnoreCase));

            // On "n" the proxy address and port are saved without user or password.
            if (!isProxyAuthentication.Equals("y", StringComparison.OrdinalIgnoreCase))
            {
                SaveSettings(telegramSettings);

                return;
            }

            telegramSettings.ProxyUser = GetProperty("Proxy user: ");
            telegramSettings.ProxySecurePassword = GetPasswordProperty("Proxy password: ").EncryptAes();

            SaveSettings(telegramSettings);
        }

        private static void SaveSettings(BotSettings botSettings)
        {
            try
            {
                string fileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), SETTINGS_FILE);
                // The file must already exist and hold a JSON object; otherwise the exception is
                // caught, its message printed, and nothing is written.
                dynamic settings = JObject.Parse(File.ReadAllText(fileName));
                dynamic telegramSettings = JObject.Parse(JsonConvert.SerializeObject(botSettings));
                // Replaces the whole Telegram property, while other top-level sections of the file
                // are kept as they were.
                settings.Telegram = telegramSettings;
                File.WriteAllText(fileName, settings.ToString());

                Console.WriteLine("");
                Console.WriteLine("Settings saved");
                // Waits for a key only after a successful save.
                Console.ReadKey();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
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
                // intercept hides the typed key, and a star is echoed instead.
                var keyInfo = Console.ReadKey(intercept: true);
                key = keyInfo.Key;

                // "\b \b" steps back, blanks the star and steps back again; Backspace on an empty
                // password does nothing. Control keys, Enter included, are not appended, so typing
                // a, b, Backspace, c, Enter returns "ac".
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
            }
            while (key != ConsoleKey.Enter);

            return pass;
        }
    }
}
