/*
 * Runs the Telegram bot end to end against the in-process TelegramBotApiServer. The fixture picks
 * free loopback ports, starts the API server, then starts the bot with its token, base URL, listen
 * port and a temporary Sqlite file. Tests push updates through /test/updates, poll /test/sent with
 * WaitFor, and seed or read subscribers through Repository. The fixture is shared, so the sent
 * list keeps growing across tests, and each test uses its own chat id and filters by it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nortatra.Pilot.NotificationEx.Common;
using Nortatra.Pilot.NotificationEx.Common.Utils;
using Nortatra.Pilot.NotificationEx.Telegram.Addon;
using Nortatra.Pilot.Telegram.Bot.Models;
using Nortatra.Pilot.Telegram.Bot.Repositories;
using TelegramBotApi;
using Xunit;

namespace Nortatra.Pilot.Telegram.Bot.Tests
{
    /// <summary>
    /// The Telegram Bot API stand-in and the bot, started once on free ports of 127.0.0.1.
    /// </summary>
    public class BotFixture : IAsyncLifetime
    {
        private WebApplication _api;
        /// <summary>
        /// Pooling=false in the connection string lets File.Delete at disposal succeed without
        /// clearing any pools.
        /// </summary>
        private string _db = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        public HttpClient Client { get; } = new HttpClient();
        /// <summary>
        /// The port is chosen when the fixture is constructed, before either server starts. The
        /// same URL goes to the API server and to the bot as Telegram:BaseUrl.
        /// </summary>
        public string ApiUrl { get; } = $"http://127.0.0.1:{FreePort()}";
        public int BotPort { get; } = FreePort();
        public IHost Bot { get; private set; }

        public async Task InitializeAsync()
        {
            _api = TelegramBotApiServer.Create(new[] { "--urls", ApiUrl, "--BotUserName", "pilot_test_bot" });
            await _api.StartAsync();
            // Settings are passed as "--Key=value" switches, where a colon separates sections, as
            // in Telegram:ListenPort.
            Bot = Program.CreateHost(new[] { "--Telegram:Token=1:T", $"--Telegram:BaseUrl={ApiUrl}", $"--Telegram:ListenPort={BotPort}",
                $"--ConnectionStrings:SqliteConnection=Data Source={_db};Pooling=false" });
            await Bot.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await Bot.StopAsync();
            await _api.StopAsync();
            File.Delete(_db);
        }

        /// <summary>
        /// Runs the callback against a repository from a new scope and returns its result. Callers
        /// with nothing to return give back 0 because Func needs a value.
        /// </summary>
        public T Repository<T>(Func<IRepository<Subscriber>, T> use)
        {
            using (var scope = Bot.Services.CreateScope())
                return use(scope.ServiceProvider.GetRequiredService<IRepository<Subscriber>>());
        }

        /// <summary>
        /// The endpoint returns every message sent so far, so results are filtered by chatId. The
        /// (long) cast throws if an entry has no chatId.
        /// </summary>
        public async Task<JsonNode[]> SentTo(long chatId)
        {
            var sent = JsonNode.Parse(await Client.GetStringAsync(ApiUrl + "/test/sent")).AsArray();
            return sent.Where(m => (long)m["chatId"] == chatId).ToArray();
        }

        /// <summary>
        /// Polls up to 101 times, 100 ms apart, which is about 10 seconds. It returns the last
        /// value even when done never became true, so the caller's assertion reports the failure.
        /// </summary>
        public async Task<T> WaitFor<T>(Func<Task<T>> get, Func<T, bool> done)
        {
            for (int i = 0; ; i++)
            {
                var value = await get();
                if (done(value) || i == 100) return value;
                await Task.Delay(100);
            }
        }

        public Task Queue(string json) => Client.PostAsync(ApiUrl + "/test/updates", new StringContent(json, System.Text.Encoding.UTF8, "application/json"));

        /// <summary>
        /// Binds loopback port 0, reads the port the OS assigned, then releases it for a server to
        /// bind.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    public class PilotBotTests : IClassFixture<BotFixture>
    {
        private BotFixture _f;

        public PilotBotTests(BotFixture fixture)
        {
            _f = fixture;
        }

        /// <summary>
        /// Phone and comment are the two places the recipient's number can come from; the tests
        /// vary which one matches.
        /// </summary>
        private static NotificationMessage Message(string text, string phone, string comment) => new NotificationMessage
        {
            Text = text,
            User = new UserInfo { Name = "Ann", Phone = phone, Comment = comment },
            PilotObject = new PilotObjectInfo { TypeTitle = "Document", ObjectTitle = "Drawing 7" }
        };

        [Fact]
        public async Task UserWhoWritesIsAskedForContactAndStoredWhenSharingIt()
        {
            // The test expects exactly one reply to /start, and its first keyboard button must
            // request the contact.
            await _f.Queue("{\"chatId\":701,\"firstName\":\"Ann\",\"text\":\"/start\"}");
            var asked = await _f.WaitFor(() => _f.SentTo(701), m => m.Length > 0);
            Assert.True((bool)asked.Single()["replyMarkup"]["keyboard"][0][0]["request_contact"]);

            // An update carrying a phone stands for a shared contact. The repository is polled
            // until chat 701 appears.
            await _f.Queue("{\"chatId\":701,\"firstName\":\"Ann\",\"phone\":\"79007000701\"}");
            var subscriber = await _f.WaitFor(() => Task.FromResult(_f.Repository(r => r.FindById(701))), s => s != null);
            Assert.Equal("79007000701", subscriber.Phone);
            Assert.Equal("Ann", subscriber.Name);
        }

        [Fact]
        public async Task AddonNotifyWithUseCommentReachesTheSubscriberWhosePhoneIsInTheComment()
        {
            _f.Repository(r => { r.Create(new Subscriber { ChatId = 702, Phone = "79007000702", Name = "Bob" }); return 0; });
            // The test relies on the addon reading a settings file with this name next to its own
            // assembly. UseComment true makes the comment the source of the phone.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(TelegramNotificationAddon).Assembly.Location), "Nortatra.Pilot.NotificationEx.Telegram.Addon.Settings.xml"),
                $"<AddonSettings><BotUrl>http://127.0.0.1:{_f.BotPort}</BotUrl><UseComment>true</UseComment></AddonSettings>");

            // The phone 70000000000 matches nobody. The comment "+7 (900) 700-07-02" is expected
            // to reach chat 702, stored as 79007000702, so punctuation must be ignored when
            // matching.
            new TelegramNotificationAddon().Notify(Message("Task assigned", "70000000000", "+7 (900) 700-07-02"));

            var sent = await _f.WaitFor(() => _f.SentTo(702), m => m.Length > 0);
            Assert.Equal("Task assigned   \nDocument. Drawing 7", (string)Assert.Single(sent)["text"]);
        }

        [Fact]
        public async Task NotificationForUnknownPhoneSendsNothing()
        {
            _f.Repository(r => { r.Create(new Subscriber { ChatId = 703, Phone = "79007000703", Name = "Eve" }); return 0; });

            // "+7 900 700-07-04" has the digits 79007000704, and no subscriber has that number;
            // chat 703 holds 79007000703.
            var response = await _f.Client.PostAsync($"http://127.0.0.1:{_f.BotPort}/api/notify",
                new ByteArrayContent(NotificationMessageToByteArrayUtil.ConvertToByteArray(Message("Unknown", "+7 900 700-07-04", null))));

            response.EnsureSuccessStatusCode();
            // Read once without waiting: no text starting with "Unknown" may have been sent by the
            // time the notify response returned.
            var sent = JsonNode.Parse(await _f.Client.GetStringAsync(_f.ApiUrl + "/test/sent")).AsArray();
            Assert.DoesNotContain(sent, m => ((string)m["text"]).StartsWith("Unknown"));
        }
    }
}
