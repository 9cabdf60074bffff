/*
 * Collects settings for a Telegram notification addon through console prompts and saves them once
 * the last question on the chosen path is answered. Main asks for a bot URL and whether to use the
 * comment field, then branches on the proxy and proxy-authentication answers. GetProperty reads
 * plain lines, and GetPasswordProperty reads a masked password, which is encrypted before it is
 * stored. SaveSettings hands the filled object to AddonSettingsProvider and reports success or the
 * exception message.
 */
using Nortatra.Pilot.NotificationEx.Common.Extentions;
using Nortatra.Pilot.NotificationEx.Telegram.Addon.Models;
using Nortatra.Pilot.NotificationEx.Telegram.Addon.Providers;
using System;

namespace Nortatra.Pilot.NotificationEx.Telegram.Addon.Configuration
{
    class Program
    {
        static void Main(string[] args)
        {
            // Only the answers below change this object, so UseComment keeps its constructor value
            // on 'n', and the proxy fields stay unset when no proxy is used.
            var addonSettings = new AddonSettings();
            addonSettings.BotUrl = GetProperty("Bot URL: ");

            // The prompt repeats until the answer is y or n in either case, so any other input,
            // including an empty line, asks again.
            while (true)
            {
                var isComment = GetProperty("Use 'comment' user field [y/n]: ");
                if (isComment.Equals("y", StringComparison.OrdinalIgnoreCase))
                {
                    addonSettings.UseComment = true;
                    break;
                }
                else if (isComment.Equals("n", StringComparison.OrdinalIgnoreCase))
                    break;
            }

            string isProxy;
            while (true)
            {
                isProxy = GetProperty("Proxy required [y/n]: ");
                if (isProxy.Equals("y", StringComparison.OrdinalIgnoreCase) || isProxy.Equals("n", StringComparison.OrdinalIgnoreCase))
                    break;
            }

            var isProxyRequired = isProxy.Equals("y", StringComparison.OrdinalIgnoreCase);
            // Each branch ends in one SaveSettings call, so the settings are written once, after
            // the last question on that path.
            if (!isProxyRequired)
                SaveSettings(addonSettings);
            else
            {
                addonSettings.ProxyAddress = GetProperty("Proxy address: ");

                string proxyPort;
                while (true)
                {
                    proxyPort = GetProperty("Proxy port: ");
                    // Non-numeric input repeats the prompt, and any value int.TryParse accepts is
                    // stored as the port.
                    if (int.TryParse(proxyPort, out int port))
                    {
                        addonSettings.ProxyPort = port;
                        break;
                    }
                }

                string proxyAuth;
                while (true)
                {
                    proxyAuth = GetProperty("Proxy authentication required [y/n]: ");
                    if (proxyAuth.Equals("y", StringComparison.OrdinalIgnoreCase) || proxyAuth.Equals("n", StringComparison.OrdinalIgnoreCase))
                        break;
                }

                addonSettings.ProxyAuthRequired = proxyAuth.Equals("y", StringComparison.OrdinalIgnoreCase);
                if (!addonSettings.ProxyAuthRequired)
                    SaveSettings(addonSettings);
                else
                {
                    addonSettings.ProxyUser = GetProperty("Proxy user: ");
                    // EncryptAes runs before the password is assigned, so the provider receives
                    // only the encrypted string.
                    addonSettings.ProxySecurePassword = GetPasswordProperty("Proxy password: ").EncryptAes();
                    SaveSettings(addonSettings);
                }
            }
        }

        private static void SaveSettings(AddonSettings addonSettings)
        {
            try
            {
                var addonSettingsProvider = new AddonSettingsProvider();
                addonSettingsProvider.SaveSettings(addonSettings);
                Console.WriteLine("");
                Console.WriteLine("Settings saved");
                // Waiting for a key keeps the console open on success, while the catch below
                // prints the message and returns without waiting.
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
            string password = string.Empty;
            ConsoleKey key;
            do
            {
                // Passing true hides the typed key, and the loop echoes an asterisk instead.
                var keyInfo = Console.ReadKey(true);
                key = keyInfo.Key;

                // The sequence "\b \b" steps back, blanks the asterisk and steps back again. A
                // Backspace on an empty password reaches the branch below and is ignored because
                // '\b' is a control character, and Enter's carriage return is skipped the same
                // way. For example, typing a, b, Backspace, c, Enter returns "ac".
                if (key == ConsoleKey.Backspace && password.Length > 0)
                {
                    Console.Write("\b \b");
                    password = password[0..^1];
                }
                else if (!char.IsControl(keyInfo.KeyChar))
                {
                    Console.Write("*");
                    password += keyInfo.KeyChar;
                }
            } while (key != ConsoleKey.Enter);
            return password;
        }
    }
}
