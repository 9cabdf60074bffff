/*
 * Runs the Telegram add-on against real processes: the local Bot API server and a copy of the
 * bot's build, both started with dotnet on free loopback ports. The bot's appsettings point it at
 * the API server, and the add-on's settings file points at the bot. A fake user shares a contact
 * through the API server; Notify is then called for a user with that phone, and the test reads the
 * server's log of sent messages until the text reaches that chat. Whatever happens, both processes
 * are killed, the add-on settings are restored and the copy is deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Nortatra.Loodsman.NotificationService.Common;
using Nortatra.Loodsman.NotificationService.Common.Models;
using Xunit;

namespace Nortatra.Loodsman.NotificationService.Tests
{
    /// <summary>
    /// The Telegram add-on's Notify against the built Loodsman Telegram bot and the Bot API stand-in,
    /// each started as `dotnet &lt;dll&gt;` on a free port; the bot runs from a copy of its build folder.
    /// </summary>
    public class TelegramBotEndToEndTests
    {
        private readonly HttpClient _http = new HttpClient();

        [Fact]
        public void Notify_ReachesSubscriberChatThroughBotAndBotApi()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            // The build configuration is taken as the name of the folder above the test's output
            // folder and is used to find the net10.0 builds of the bot and the API server.
            var configuration = new DirectoryInfo(bin).Parent.Name;
            var root = new DirectoryInfo(bin);
            // Walks up from the output folder to the folder that holds BackEnd.slnx.
            while (!File.Exists(Path.Combine(root.FullName, "BackEnd.slnx")))
                root = root.Parent;
            var botBuild = Path.Combine(root.FullName, "src", "Nortatra.Loodsman.Telegram.Bot", "bin", configuration, "net10.0");
            var apiBuild = Path.Combine(root.FullName, "stubs", "TelegramBotApi", "bin", configuration, "net10.0");

            var botDir = Path.Combine(Path.GetTempPath(), "loodsman-bot-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(botBuild, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the build folder, so the copy has the same
                // layout.
                var target = botDir + file.Substring(botBuild.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            var apiUrl = "http://127.0.0.1:" + FreePort();
            var botPort = FreePort();
            // Only the copy's appsettings is replaced, so the build folder stays as built; the
            // token 123456:E2E gives bot id 123456 in the API server's getMe.
            File.WriteAllText(Path.Combine(botDir, "appsettings.json"), "{\"ConnectionStrings\":{\"Subscribers\":\"Data Source=subscribers.db\"},"
                + "\"Telegram\":{\"Token\":\"123456:E2E\",\"ListenPort\":" + botPort + ",\"BaseUrl\":\"" + apiUrl + "\"}}");

            var settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Nortatra", "Loodsman.NotificationService", "Nortatra.Loodsman.NotificationService.Telegram.Addon.Settings.xml");
            // The existing add-on settings are kept in memory and put back in finally.
            var oldSettings = File.Exists(settingsFile) ? File.ReadAllBytes(settingsFile) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
            File.WriteAllText(settingsFile, "<?xml version=\"1.0\"?><AddonSettings><BotUrl>http://127.0.0.1:" + botPort + "</BotUrl></AddonSettings>");

            var botLog = new StringBuilder();
            // --BotUserName sets the name the API server reports; the server's own output goes to
            // a StringBuilder that nothing reads.
            using (var api = Start(apiBuild, "TelegramBotApi.dll --urls " + apiUrl + " --BotUserName e2e_bot", new StringBuilder()))
            using (var bot = Start(botDir, "Nortatra.Loodsman.Telegram.Bot.dll", botLog))
            {
                try
                {
                    // The predicate accepts any answer, so this waits only until the bot answers
                    // on its port, then checks that the answer shows the user name set for the API
                    // server.
                    Assert.Contains("Bot user name: e2e_bot", WaitFor("http://127.0.0.1:" + botPort + "/api/test", s => true));
                    // User 301 shares their own contact with phone 79005550066; the following wait
                    // lasts until the bot has sent anything to chat 301, the sign that it handled
                    // the update.
                    Post(apiUrl + "/test/updates", "{\"chatId\":301,\"firstName\":\"Ann\",\"phone\":\"79005550066\"}");
                    WaitFor(apiUrl + "/test/sent", s => s.Contains("\"chatId\":301"));

                    var logger = new ListLogger();
                    var addonType = Assembly.LoadFrom(Path.Combine(bin, "Plugins", "Telegram", "Nortatra.Loodsman.NotificationService.Telegram.Addon.dll"))
                        .GetType("Nortatra.Loodsman.NotificationService.Telegram.Addon.TelegramNotificationAddon");
                    var addon = (INotificationAddon)Activator.CreateInstance(addonType, logger);
                    var text = "Approved " + Guid.NewGuid();
                    // This phone differs from the shared contact's only in formatting (+7 (900)
                    // 555-00-66 against 79005550066), and the test expects the notification to
                    // reach chat 301 all the same.
                    addon.Notify(new NotificationMessage { User = new LoodsmanUserInfo { Name = "ann", Phone = "+7 (900) 555-00-66" }, Text = text });

                    // The GUID in the text makes the match unique to this run; the sent log's JSON
                    // is matched as text, with chatId as the first field.
                    WaitFor(apiUrl + "/test/sent", s => s.Contains("{\"chatId\":301,\"text\":\"" + text + "\""));
                    Assert.Empty(logger.Errors);
                }
                catch (Exception e)
                {
                    // The bot's output is attached to any failure.
                    throw new Exception(e.Message + "\nbot output:\n" + botLog, e);
                }
                finally
                {
                    // The processes are killed before the folder is deleted, because the bot runs
                    // from files in it.
                    bot.Kill();
                    api.Kill();
                    if (oldSettings == null) File.Delete(settingsFile);
                    else File.WriteAllBytes(settingsFile, oldSettings);
                    Directory.Delete(botDir, true);
                }
            }
        }

        private static Process Start(string dir, string arguments, StringBuilder output)
        {
            var process = new Process { StartInfo = new ProcessStartInfo("dotnet", arguments)
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            // Output and error lines arrive on separate threads, so each append locks the shared
            // builder.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private string WaitFor(string url, Func<string, bool> done)
        {
            string last = null;
            // Up to 300 tries, 100 ms apart: about 30 seconds plus request time.
            for (var i = 0; i < 300; i++)
            {
                try
                {
                    last = _http.GetStringAsync(url).Result;
                    if (done(last))
                        return last;
                }
                catch (AggregateException) { }
                Thread.Sleep(100);
            }
            // The last answer seen goes into the message, to show what was missing.
            throw new TimeoutException(url + " answered: " + last);
        }

        private void Post(string url, string json)
        {
            _http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released at once so the process
            // can take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private class ListLogger : INotificationServiceLogger
        {
            /// <summary>
            /// Only errors are kept, since the test asserts that none was logged.
            /// </summary>
            public readonly System.Collections.Generic.List<Exception> Errors = new System.Collections.Generic.List<Exception>();
            public void Info(string text) { }
            public void Error(Exception exception) { Errors.Add(exception); }
        }
    }
}
