/*
 * Checks that MessageQueueDispatcher turns queue messages into Telegram add-on notifications, and
 * tests the body parser and the add-on on their own. The two dispatcher tests first write service
 * settings naming a fresh private queue and the database TestDb, and point the add-on's settings
 * at BotEndpoint. They then make dispatchers from those settings and send UTF-16 message bodies
 * into the queue. BotEndpoint, an HttpListener on loopback, plays the bot's key exchange, decrypts
 * each posted NotificationMessage and hands it to the test through a blocking collection that Next
 * waits on. FileBackup wraps the settings files the tests write, so the machine's own settings
 * come back afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LoodsmanServer;
using Nortatra.Loodsman.Common;
using Nortatra.Loodsman.NotificationService.Common;
using Nortatra.Loodsman.NotificationService.Common.Models;
using Nortatra.Loodsman.NotificationService.Common.Utils;
using Nortatra.Loodsman.NotificationService.Core.Dispatchers;
using Nortatra.Loodsman.NotificationService.Core.Models;
using Nortatra.Loodsman.NotificationService.Core.Plugin;
using Nortatra.Loodsman.NotificationService.Core.Providers;
using Nortatra.Loodsman.NotificationService.Core.Utils;
using Xunit;

namespace Nortatra.Loodsman.NotificationService.Tests
{
    public class DispatcherTests
    {
        /// <summary>
        /// Settings files under CommonApplicationData; the tests overwrite them in place, so each
        /// one is kept by a FileBackup while a test runs.
        /// </summary>
        static readonly string SettingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Nortatra", "Loodsman.NotificationService");
        public static readonly string ServiceSettingsFile = Path.Combine(SettingsFolder, "Nortatra.Loodsman.NotificationService.Settings.xml");
        static readonly string AddonSettingsFile = Path.Combine(SettingsFolder, "Nortatra.Loodsman.NotificationService.Telegram.Addon.Settings.xml");

        // The add-on's type as MEF loads it from Plugins/Telegram.
        public static Type AddonType() => new PluginContainer().Plugins.Single().Value.GetType();

        [Fact]
        public void Dispatcher_NotifiesKnownRecipientsOfItsDatabaseThroughTelegramAddon()
        {
            using (var bot = new BotEndpoint())
            using (new FileBackup(ServiceSettingsFile))
            using (new FileBackup(AddonSettingsFile))
            {
                // NewQueue runs before the dispatcher is made, so the queue name and database it
                // saves are in place when the dispatcher's SettingsProvider is created.
                var queue = NewQueue(bot);
                var ann = new LoodsmanUserInfo { IntId = 1, GuidId = Guid.NewGuid(), Name = "ann" };
                var bob = new LoodsmanUserInfo { IntId = 2, GuidId = Guid.NewGuid(), Name = "bob" };
                // The dispatcher is not kept in a variable: after construction it reads the queue
                // on its own, and the test's waits on the bot depend on that.
                new MessageQueueDispatcher(new SettingsProvider(), new LoodsmanUserDirectory(new[] { ann, bob }), new PluginContainer());

                Send(queue, Body("", "TestDb", ann.GuidId)); // no subject: dropped, the queue is still read
                Send(queue, Body("<subject>Чужая база</subject>", "OtherDb", ann.GuidId)); // dropped
                // The database name differs from TestDb only in case, and the message lists three
                // recipients, one of them unknown to the directory, so exactly two notifications,
                // for ann and bob, are expected.
                Send(queue, Body("<subject>Задание 1</subject>", "testdb", ann.GuidId, Guid.NewGuid(), bob.GuidId));

                // Notifications may arrive in either order, so they are sorted by IntId before
                // comparing.
                var received = new[] { bot.Next(), bot.Next() }.OrderBy(x => x.User.IntId).ToList();
                Assert.Equal(new[] { "ann", "bob" }, received.Select(x => x.User.Name));
                var nl = Environment.NewLine;
                // The expected text is the subject line, then Тема and Срок, each on a line of its
                // own. Body lists Срок first and also a Примечание of "-", yet the text keeps
                // neither that order nor that attribute.
                Assert.All(received, x => Assert.Equal("Задание 1" + nl + "Тема: Отчёт" + nl + "Срок: 20.12.2026" + nl, x.Text));
                // Nothing more comes, in particular nothing from the other database's message.
                Assert.False(bot.TryNext(TimeSpan.FromSeconds(1), out var more), more?.Text);
            }
        }

        [Fact]
        public void Dispatchers_OnOneQueue_KeepReadingWhenTheOtherTakesAPeekedMessageFirst()
        {
            using (var bot = new BotEndpoint())
            using (new FileBackup(ServiceSettingsFile))
            using (new FileBackup(AddonSettingsFile))
            {
                var queue = NewQueue(bot);
                var ann = new LoodsmanUserInfo { IntId = 1, GuidId = Guid.NewGuid(), Name = "ann" };
                // Both peek every message; the one that asks for it second finds it gone. Each
                // add-on is made before the first message, as one service makes it.
                foreach (var plugins in new[] { new PluginContainer(), new PluginContainer() })
                {
                    Assert.NotNull(plugins.Plugins.Single().Value);
                    new MessageQueueDispatcher(new SettingsProvider(), new LoodsmanUserDirectory(new[] { ann }), plugins);
                }

                for (var i = 1; i <= 3; i++)
                    Send(queue, Body("<subject>Задание " + i + "</subject>", "TestDb", ann.GuidId));

                // Either dispatcher may deliver any message, so only the first line of each text,
                // the subject, is kept and the three are sorted; a message sent by both
                // dispatchers would show up as a repeated subject.
                var subjects = new[] { bot.Next(), bot.Next(), bot.Next() }.Select(x => x.Text.Split('\r', '\n')[0]).OrderBy(x => x);
                Assert.Equal(new[] { "Задание 1", "Задание 2", "Задание 3" }, subjects);
            }
        }

        [Fact]
        public void TelegramAddon_WithoutSettingsFile_LogsSettingsIsNull()
        {
            using (new FileBackup(AddonSettingsFile))
            {
                // The file is removed after FileBackup has read it; Dispose writes the old content
                // back, or deletes the file again if there was none.
                File.Delete(AddonSettingsFile);
                var type = AddonType();
                var logger = new ListLogger();

                ((INotificationAddon)Activator.CreateInstance(type, logger)).Notify(new NotificationMessage { Text = "x" });

                // AddonType goes through MEF, so this checks that the add-on was loaded from the
                // Plugins/Telegram folder.
                Assert.EndsWith(Path.Combine("Plugins", "Telegram", "Nortatra.Loodsman.NotificationService.Telegram.Addon.dll"), type.Assembly.Location);
                // Exactly one log line is expected, so no exception was logged for the missing
                // file.
                Assert.Equal(new[] { "Settings is null" }, logger.Lines);
            }
        }

        [Fact]
        public void Parser_TakesTaskBlockFirstCaptionsAndMailToDatabase()
        {
            // The body holds two subjects, a recipient nested one level deeper inside to, a Тема
            // in a Бизнес-процесс block before the Задание block, a second Тема and an uncaptioned
            // string inside Задание, and two commands whose params carry Base64 database names.
            var body = "<message><info><subject>S1</subject><subject>S2</subject><to><recipientguid>a</recipientguid><x><recipientguid>b</recipientguid></x></to></info><content>"
                + "<block caption=\"Бизнес-процесс\"><string caption=\"Тема\">bp</string></block>"
                + "<block caption=\"Задание\"><string caption=\"Тема\">t1</string><string>no caption</string><string caption=\"Тема\">t2</string>"
                + "<command action=\"ask:Loodsman.URL?Action=OpenTask,params=" + Base64("TaskDb") + "|1\" />"
                + "<command action=\"ask:Loodsman.URL?Action=LoodsmanMailTo,params=" + Base64("Проект") + "|2\" /></block></content></message>";

            var info = QueueMessageBodyParser.Parse(body);

            Assert.Equal("S1", info.Subject);
            // The database comes from the second command, LoodsmanMailTo, not from the OpenTask
            // command before it.
            Assert.Equal("Проект", info.DataBase);
            // Recipients are also found one level down inside to, and they come in document order.
            Assert.Equal(new[] { "a", "b" }, info.Recipients);
            // Only the Задание block counts: its first Тема wins over the later one, and the
            // uncaptioned string is left out.
            Assert.Equal(new Dictionary<string, string> { ["Тема"] = "t1" }, info.TaskAttributes);
        }

        // A new queue named in the service settings, and the add-on's settings pointing at the bot.
        static MessageQueue NewQueue(BotEndpoint bot)
        {
            // A new queue name for each call keeps one test's messages from reaching another
            // test's dispatchers.
            var queueName = "loodsman-tests-" + Guid.NewGuid().ToString("N");
            new SettingsProvider().SaveSettings(new ServiceSettings { QueueName = queueName, DbName = "TestDb" });
            // Add-on settings XML that carries only BotUrl, pointing the add-on at this test's
            // endpoint.
            File.WriteAllText(AddonSettingsFile, "<AddonSettings><BotUrl>" + bot.Url + "</BotUrl></AddonSettings>");
            return new MessageQueue(@".\Private$\" + queueName);
        }

        /// <summary>
        /// Uses Encoding.Default, which on .NET Framework is the system's ANSI code page, so the
        /// bytes of a Cyrillic name such as Проект depend on the machine.
        /// </summary>
        static string Base64(string text) => Convert.ToBase64String(Encoding.Default.GetBytes(text));

        /// <summary>
        /// The subject is pasted in as raw XML, so an empty string leaves the info without a
        /// subject element. Each recipient is written as its GUID in braces, and every body has the
        /// same Задание block with Срок, Примечание, Тема and one OpenTask command for db.
        /// </summary>
        static string Body(string subject, string db, params Guid[] recipients) =>
            "<message><info>" + subject + "<to>" + string.Concat(recipients.Select(x => "<recipientguid>{" + x + "}</recipientguid>")) + "</to></info>"
            + "<content><block caption=\"Задание\"><string caption=\"Срок\">20.12.2026</string><string caption=\"Примечание\">-</string><string caption=\"Тема\">Отчёт</string>"
            + "<command action=\"ask:Loodsman.URL?Action=OpenTask,params=" + Base64(db) + "|1\" /></block></content></message>";

        /// <summary>
        /// Sends the body as the data system does: UTF-16 text in the message body.
        /// </summary>
        static void Send(MessageQueue queue, string body) =>
            queue.Send(new Message { BodyStream = new MemoryStream(Encoding.Unicode.GetBytes(body)) });

        /// <summary>
        /// Keeps every Info text and the full text of every logged exception, in order, for the
        /// assertions to compare.
        /// </summary>
        sealed class ListLogger : INotificationServiceLogger
        {
            public readonly List<string> Lines = new List<string>();
            public void Info(string text) => Lines.Add(text);
            public void Error(Exception exception) => Lines.Add(exception.ToString());
        }

        /// <summary>
        /// The bot's three calls on 127.0.0.1: GET api/notify/key gives an RSA public key, POST
        /// api/notify/key the add-on's AES key encrypted with it, POST api/notify the message
        /// encrypted with that key; the session cookie pairs them.
        /// </summary>
        sealed class BotEndpoint : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly RSACryptoServiceProvider _rsa = new RSACryptoServiceProvider(2048);
            /// <summary>
            /// AES keys by session cookie value, filled by the key POST and read by the message
            /// POST.
            /// </summary>
            private readonly ConcurrentDictionary<string, string> _keys = new ConcurrentDictionary<string, string>();
            /// <summary>
            /// Decrypted notifications waiting for Next or TryNext; a wait there blocks the test
            /// thread, not the listener.
            /// </summary>
            private readonly BlockingCollection<NotificationMessage> _messages = new BlockingCollection<NotificationMessage>();
            public string Url { get; }

            public BotEndpoint()
            {
                // Binding port 0 lets the system pick a free loopback port, which is read and then
                // released so that HttpListener can take it.
                var port = new TcpListener(IPAddress.Loopback, 0);
                port.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port;
                port.Stop();
                _listener.Prefixes.Add(Url + "/");
                _listener.Start();
                // Serve handles requests one at a time in the background while the listener
                // listens.
                Task.Run(Serve);
            }

            public bool TryNext(TimeSpan timeout, out NotificationMessage message) => _messages.TryTake(out message, timeout);

            public NotificationMessage Next()
            {
                // Waits up to 30 seconds and fails the test with "no notification" if nothing
                // arrives.
                Assert.True(TryNext(TimeSpan.FromSeconds(30), out var message), "no notification");
                return message;
            }

            private async Task Serve()
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var request = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                    // Every request body is read as UTF-16 text before the path decides what to do
                    // with it.
                    var body = new StreamReader(context.Request.InputStream, Encoding.Unicode).ReadToEnd();
                    var session = context.Request.Cookies["session"]?.Value;
                    var answer = new byte[0];
                    if (request == "GET /api/notify/key")
                    {
                        // Each key request opens a new session; the cookie's random value pairs
                        // the later key and message posts with this key exchange.
                        context.Response.SetCookie(new Cookie("session", Guid.NewGuid().ToString("N"), "/"));
                        answer = Encoding.UTF8.GetBytes(_rsa.ToXmlString(false));
                    }
                    else if (request == "POST /api/notify/key")
                        _keys[session] = RSAUtils.Decrypt(body, _rsa.ToXmlString(true));
                    else if (request == "POST /api/notify")
                        _messages.Add(SerializeUtil.DeserializeFromString<NotificationMessage>(AesEx.DecryptAes(body, _keys[session])));
                    // Every request gets a response, and only the key GET has a body.
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }

            /// <summary>
            /// Closing the listener stops Serve and frees the port.
            /// </summary>
            public void Dispose() => _listener.Close();
        }
    }
}
