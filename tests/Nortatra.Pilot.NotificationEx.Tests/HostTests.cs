/*
 * Runs the built SendNotificationsEx and its Telegram and Teams add-ons from the test output
 * folder. The add-ons are configured either by writing settings XML next to their Plugins
 * assemblies or by piping answers into their configuration consoles. A loopback TcpListener
 * receives the add-on's traffic: Receive reads one raw HTTP request and answers it, so tests can
 * check the request line, headers and XML body. Tests that write a settings file delete it through
 * Stop. Log.log persists across tests, so counts are compared before and after.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Nortatra.Pilot.NotificationEx.Activity;
using Nortatra.Pilot.NotificationEx.Common;
using Nortatra.Pilot.NotificationEx.Common.Extentions;
using Nortatra.Pilot.NotificationEx.Protection;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.ServerExtensions.SDK;
using Xunit;

namespace Nortatra.Pilot.NotificationEx.Tests
{
    // The activity, its add-ons from Plugins, their consoles; a bot or proxy on 127.0.0.1 records posts.
    public class HostTests
    {
        /// <summary>
        /// Folder of the activity assembly; the Plugins folders and Log.log are found under it.
        /// </summary>
        private static readonly string Dir = Path.GetDirectoryName(typeof(SendNotificationsEx).Assembly.Location);
        private static readonly string TelegramSettings = PluginFile("Telegram", "Settings.xml"), TeamsSettings = PluginFile("Teams", "Settings.xml");

        /// <summary>
        /// For example, PluginFile("Telegram", "Settings.xml") gives
        /// Dir/Plugins/Telegram/Nortatra.Pilot.NotificationEx.Telegram.Addon.Settings.xml.
        /// </summary>
        private static string PluginFile(string addon, string file) => Path.Combine(Dir, "Plugins", addon, "Nortatra.Pilot.NotificationEx." + addon + ".Addon." + file);

        // From a new activity each time, as every test writes its own settings.
        private static INotificationExAddon Addon(string name) =>
            ((IEnumerable<Lazy<INotificationExAddon>>)typeof(SendNotificationsEx).GetField("_plugins", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(new SendNotificationsEx())).Select(p => p.Value).Single(a => a.Name == name);

        /// <summary>
        /// Email, phone and comment all differ, so a test can tell which field the add-on used.
        /// </summary>
        private static NotificationMessage Message() => new NotificationMessage
        {
            Text = "Pump changed",
            PilotObject = new PilotObjectInfo { ObjectTitle = "Pump", TypeTitle = "Task" },
            User = new UserInfo { Name = "Petr", Email = "petr@example.org", Phone = "+100", Comment = "@petr" }
        };

        /// <summary>
        /// The shared-access flags let the file be read while the logger still has it open. Split
        /// returns occurrences plus one, so only the difference between two calls is meaningful.
        /// </summary>
        private static int LogCount(string text)
        {
            using (var stream = new FileStream(Path.Combine(Dir, "Log.log"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return new StreamReader(stream).ReadToEnd().Split(text).Length;
        }

        /// <summary>
        /// Port 0 picks a free port, and the listener stays open so that port remains taken until
        /// Stop.
        /// </summary>
        private static TcpListener Listen()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start(); return listener;
        }

        private static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

        private static void Stop(TcpListener listener, string settings)
        {
            listener.Stop(); File.Delete(settings);
        }

        // Answers a request with 200 (a proxy first asks for Basic credentials) and gives its text, or null.
        private static async Task<string> Receive(TcpListener listener, bool askCredentials = false, int timeoutMs = 10000)
        {
            // The loop repeats only after a 407 challenge, to take the client's retry on a new
            // connection.
            while (true)
            {
                var accept = listener.AcceptTcpClientAsync();
                // The timeout applies to each accept separately; if no client connects in time,
                // the result is null.
                if (await Task.WhenAny(accept, Task.Delay(timeoutMs)) != accept)
                    return null;
                using (var client = accept.Result)
                {
                    var reader = new StreamReader(client.GetStream());
                    string text = "", line;
                    // Header lines are collected until the blank line that ends them.
                    while ((line = await reader.ReadLineAsync()) != "")
                        text += line + "\n";
                    // The body is read as exactly Content-Length characters, so the request must
                    // carry that header.
                    var body = new char[int.Parse(Regex.Match(text, @"Content-Length: (\d+)").Groups[1].Value)];
                    await reader.ReadBlockAsync(body, 0, body.Length);
                    // The challenge is sent only when asked for and only while no
                    // Proxy-Authorization header is present, so the retry with credentials gets
                    // 200.
                    var ask = askCredentials && !text.Contains("Proxy-Authorization");
                    var reply = ask ? "407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"p\"" : "200 OK";
                    // Content-Length 0 and Connection: close end the exchange, so the client opens
                    // a new connection for any retry.
                    var bytes = Encoding.ASCII.GetBytes("HTTP/1.1 " + reply + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    await client.GetStream().WriteAsync(bytes, 0, bytes.Length);
                    if (!ask)
                        return text + new string(body);
                }
            }
        }

        // Runs a settings console from its Plugins folder, answering its prompts line by line.
        private static string Configure(string addon, params string[] answers)
        {
            // Uses the dotnet host named in DOTNET_HOST_PATH when it is set, otherwise dotnet from
            // PATH.
            var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
            using (var process = Process.Start(new ProcessStartInfo(dotnet, PluginFile(addon, "Configuration.dll")) { RedirectStandardInput = true, RedirectStandardOutput = true }))
            {
                // All answers are written at once, one per line. Closing stdin then gives the
                // console end of input after the last answer.
                process.StandardInput.Write(string.Join("\n", answers) + "\n");
                process.StandardInput.Close();
                // Stdout is read to the end before WaitForExit, so the child never blocks on a
                // full output pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public async Task RunAsync_LicenceRefused_LogsAndSendsNothing()
        {
            var bot = Listen();
            File.WriteAllText(TelegramSettings, "<AddonSettings><BotUrl>http://127.0.0.1:" + Port(bot) + "</BotUrl></AddonSettings>");
            var task = Data.Task("Pump");
            var activity = Data.Params(TargetType.Source, ("subscribers", "[\"new.subscribers.id\"]"), ("message", "{new.attr.name}"), ("sourceTypes", "[]"), ("target", ""), ("ignoreList", "[]"));
            var evt = new AutomationEventContext { Source = task, InitiatingPerson = Data.Ivan, Changes = new[] { DChange.NChange(null, task) } };
            var before = LogCount("License check error");
            // Licence verification fails here, so RunAsync is expected to log the failure and
            // stop.
            Assert.False(ProtectionVerification.Verify());
            await new SendNotificationsEx().RunAsync(null, Data.Backend().Add(task), activity, evt);

            // Exactly one new licence error is logged, and within one second nothing reaches the
            // bot port.
            Assert.Equal(before + 1, LogCount("License check error"));
            Assert.Null(await Receive(bot, timeoutMs: 1000));
            Stop(bot, TelegramSettings);
        }

        [Fact]
        public async Task Telegram_ConsoleSettings_PostsMessageWithCommentAsPhone()
        {
            var bot = Listen();
            var output = Configure("Telegram", "http://127.0.0.1:" + Port(bot), "maybe", "y", "x", "n");

            // The comment-field prompt appears twice (the split gives three parts), so one answer
            // was refused and the prompt repeated.
            Assert.Equal(3, output.Split("Use 'comment' user field").Length);
            Addon("TelegramNotificationAddon").Notify(Message());
            var request = await Receive(bot);

            Assert.StartsWith("POST /api/notify ", request);
            // Carriage returns are removed so the indented XML can be matched on any line-ending
            // style. The comment is sent in place of the phone, and the email is kept.
            Assert.Contains("<Email>petr@example.org</Email>\n    <Phone>@petr</Phone>", request.Replace("\r", ""));
            Stop(bot, TelegramSettings);
        }

        [Fact]
        public async Task Teams_ConsoleProxySettings_PostsThroughProxyWithCommentAsEmail()
        {
            var proxy = Listen();
            // Port 9 in the bot URL is never contacted directly; the proxy receives the request
            // with the absolute URL in its request line.
            var output = Configure("Teams", "http://127.0.0.1:9", "y", "y", "127.0.0.1", "eighty", Port(proxy).ToString(), "n");

            // "eighty" is refused, so the proxy-port prompt appears twice.
            Assert.Equal(3, output.Split("Proxy port").Length);
            var addon = Addon("TeamsNotificationAddon");
            addon.Notify(Message());
            var request = await Receive(proxy);
            // The second notification must also go through the proxy; the final Receive checks
            // that.
            addon.Notify(Message());

            Assert.StartsWith("POST http://127.0.0.1:9/api/notify ", request);
            Assert.Contains("<Email>@petr</Email>", request);
            Assert.StartsWith("POST http://127.0.0.1:9/api/notify ", await Receive(proxy));
            Stop(proxy, TeamsSettings);
        }

        [Fact]
        public async Task Addon_SendsEveryNotificationThroughProxyWithStoredPassword()
        {
            var proxy = Listen();
            // The password is stored AES-encrypted by the EncryptAes extension, and the add-on
            // must decrypt it to build the Basic credentials expected below.
            File.WriteAllText(TelegramSettings, "<AddonSettings><BotUrl>http://127.0.0.1:9</BotUrl><ProxyAddress>127.0.0.1</ProxyAddress><ProxyPort>" + Port(proxy)
                + "</ProxyPort><ProxyAuthRequired>true</ProxyAuthRequired><ProxyUser>u</ProxyUser><ProxySecurePassword>" + "s3cret".EncryptAes() + "</ProxySecurePassword></AddonSettings>");

            var addon = Addon("TelegramNotificationAddon");
            var credentials = "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("u:s3cret"));

            addon.Notify(Message());
            // The proxy challenges each request first; the credentials must arrive on the retry,
            // and again for the second notification.
            Assert.Contains(credentials, await Receive(proxy, askCredentials: true));
            addon.Notify(Message());
            Assert.Contains(credentials, await Receive(proxy, askCredentials: true));
            Stop(proxy, TelegramSettings);
        }

        [Fact]
        public void Mef_FindsBothAddons_WhichWithoutSettingsOnlyLog()
        {
            // With both settings files gone, each add-on is expected to log "Settings is null"
            // once, which makes two in total.
            File.Delete(TelegramSettings);
            File.Delete(TeamsSettings);
            var before = LogCount("Settings is null");

            // Single inside Addon throws if an add-on is missing or found twice, so these calls
            // also check that discovery finds each add-on exactly once.
            Addon("TelegramNotificationAddon").Notify(Message());
            Addon("TeamsNotificationAddon").Notify(Message());

            Assert.Equal(before + 2, LogCount("Settings is null"));
        }
    }
}
