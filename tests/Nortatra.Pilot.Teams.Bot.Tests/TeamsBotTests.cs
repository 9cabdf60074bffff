/*
 * Runs the Teams bot end to end inside the test process and checks its replies and stored
 * subscriptions. The fixture first starts a small ASP.NET Core app playing the Bot Framework
 * connector: it answers member lookups from Emails and pushes every posted activity into the
 * Posted channel. It then builds the bot host on a temporary Sqlite file, creates the database and
 * starts it. Tests post activities to /api/messages or notifications to /api/notify, read the
 * connector's posts in arrival order with NextPostedAsync, and query the repository through
 * Stored. One fixture serves the whole class, so Emails, Posted and the database carry over
 * between tests, and each test uses its own user and conversation ids.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Nortatra.Pilot.NotificationEx.Common;
using Nortatra.Pilot.NotificationEx.Common.Utils;
using Nortatra.Pilot.NotificationEx.Teams.Addon;
using Nortatra.Pilot.NotificationEx.Teams.Addon.Models;
using Nortatra.Pilot.NotificationEx.Teams.Addon.Providers;
using Nortatra.Pilot.Teams.Bot;
using Nortatra.Pilot.Teams.Bot.Models;
using Nortatra.Pilot.Teams.Bot.Repositories;
using Xunit;

namespace Nortatra.Pilot.Teams.Bot.Tests
{
    /// <summary>
    /// The bot on Kestrel at a free port of 127.0.0.1, with its own Sqlite file, and a connector on
    /// another port that answers members and records the activities posted to it.
    /// </summary>
    public sealed class BotFixture : IAsyncLifetime
    {
        /// <summary>
        /// A new Guid per fixture gives each run its own database file, which DisposeAsync deletes.
        /// </summary>
        private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"teamsbot-{Guid.NewGuid():N}.db");
        private IHost _bot;
        private WebApplication _connector;

        /// <summary>
        /// Keyed by connector user id such as "29:anna"; an id missing here makes the member lookup
        /// answer 404.
        /// </summary>
        public readonly ConcurrentDictionary<string, string> Emails = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Unbounded, so WriteAsync in the connector handler completes without waiting for a
        /// reader. Each entry holds the request path as received, possibly still percent-encoded,
        /// and the parsed body.
        /// </summary>
        public readonly Channel<(string Path, JObject Activity)> Posted = Channel.CreateUnbounded<(string, JObject)>();
        public string BotUrl { get; private set; }
        public string ConnectorUrl { get; private set; }
        public readonly HttpClient Http = new HttpClient();

        public async Task InitializeAsync()
        {
            var builder = WebApplication.CreateBuilder();
            // Port 0 lets the OS choose a free port; the bound address is read back after
            // StartAsync through Address.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            _connector = builder.Build();
            // Only userId is bound from the route and conversationId is ignored, so a user
            // resolves to the same email in every conversation.
            _connector.MapGet("/v3/conversations/{conversationId}/members/{userId}", (string userId) =>
                Emails.TryGetValue(userId, out var email) ? Results.Json(new { id = userId, name = "Name " + userId, email }) : Results.NotFound());
            // Every post is recorded and gets the same id "1" in reply.
            _connector.MapPost("/v3/conversations/{conversationId}/activities", async (HttpContext context) =>
            {
                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                await Posted.Writer.WriteAsync((context.Request.Path.Value, JObject.Parse(body)));
                return Results.Json(new { id = "1" });
            });
            await _connector.StartAsync();
            // The trailing slash is part of ConnectorUrl, and that exact string is sent as
            // serviceUrl and later compared with the stored ServiceUrl.
            ConnectorUrl = Address(_connector.Services) + "/";

            // Configuration sources added later override earlier ones, so this in-memory
            // connection string replaces any SqliteConnection the program configures.
            _bot = Program.CreateHostBuilder(new[] { "--urls", "http://127.0.0.1:0" })
                .ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["ConnectionStrings:SqliteConnection"] = $"Data Source={_dbPath}",
                }))
                .Build();
            // The private static CreateDbIfNotExists runs on the built host before StartAsync, so
            // the tables exist before the first request. If the method is renamed or stops being
            // static, GetMethod returns null and Invoke throws.
            typeof(Program).GetMethod("CreateDbIfNotExists", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { _bot });
            await _bot.StartAsync();
            // No trailing slash here; callers append "/api/messages" or "/api/notify".
            BotUrl = Address(_bot.Services);
        }

        private static string Address(IServiceProvider services) =>
            services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();

        /// <summary>
        /// Each call resolves the repository in a new scope and disposes that scope afterwards.
        /// Tests expect null for an email that was never stored.
        /// </summary>
        public Conversation Stored(string email)
        {
            using var scope = _bot.Services.CreateScope();
            return scope.ServiceProvider.GetRequiredService<IBotRepository>().FindById(email);
        }

        /// <summary>
        /// The read races a 10-second delay. If the delay finishes first, Assert.Same fails the
        /// test instead of letting it hang.
        /// </summary>
        public async Task<(string Path, JObject Activity)> NextPostedAsync()
        {
            var timeout = Task.Delay(TimeSpan.FromSeconds(10));
            var read = Posted.Reader.ReadAsync().AsTask();
            Assert.Same(read, await Task.WhenAny(read, timeout));
            return await read;
        }

        /// <summary>
        /// Anonymous objects go through JObject, so the JSON property names stay as written, such
        /// as type, from and membersAdded.
        /// </summary>
        public async Task<HttpResponseMessage> PostActivityAsync(object activity) =>
            await Http.PostAsync(BotUrl + "/api/messages", new StringContent(JObject.FromObject(activity).ToString(), Encoding.UTF8, "application/json"));

        public async Task DisposeAsync()
        {
            await _bot.StopAsync();
            await _connector.StopAsync();
            _bot.Dispose();
            // Pooled Sqlite connections keep the file open. Clearing the pools first lets
            // File.Delete remove it.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(_dbPath);
        }
    }

    /// <summary>
    /// All tests share one BotFixture instance.
    /// </summary>
    public class TeamsBotTests : IClassFixture<BotFixture>
    {
        private readonly BotFixture _f;

        public TeamsBotTests(BotFixture fixture)
        {
            _f = fixture;
        }

        /// <summary>
        /// Builds a minimal msteams message activity. Its id is taken from the conversation id, so
        /// "a:first" gives "m-a:first". Its serviceUrl points at the connector, so the bot's
        /// replies arrive in Posted.
        /// </summary>
        private object Message(string userId, string conversationId) => new
        {
            type = "message", id = "m-" + conversationId, serviceUrl = _f.ConnectorUrl, channelId = "msteams", text = "hi",
            from = new { id = userId, name = userId }, recipient = new { id = "28:bot", name = "PilotBot" },
            conversation = new { id = conversationId },
        };

        [Fact]
        public async Task MessageSubscribesTheMemberByItsEmailAndASecondOneUpdatesTheConversation()
        {
            // Registering the email lets the connector answer the member lookup for 29:anna.
            _f.Emails["29:anna"] = "anna@example.com";

            var response = await _f.PostActivityAsync(Message("29:anna", "a:first"));

            response.EnsureSuccessStatusCode();
            var (path, reply) = await _f.NextPostedAsync();
            // The conversation id contains ':', which may arrive percent-encoded in the path, so
            // the path is unescaped before comparing.
            Assert.Equal("/v3/conversations/a:first/activities", Uri.UnescapeDataString(path));
            Assert.Contains("anna@example.com", (string)reply["text"]);
            Assert.Equal("29:anna", (string)reply["recipient"]["id"]);
            Assert.Equal("a:first", _f.Stored("anna@example.com").ConversationId);

            // Same user, new conversation: the record is looked up by email and is expected to be
            // updated in place rather than duplicated.
            await _f.PostActivityAsync(Message("29:anna", "a:second"));

            // Waiting for the reply means the turn has run before the database is read.
            await _f.NextPostedAsync();
            var stored = _f.Stored("anna@example.com");
            Assert.Equal("a:second", stored.ConversationId);
            Assert.Equal(_f.ConnectorUrl, stored.ServiceUrl);
        }

        [Fact]
        public async Task MembersAddedAtOnceAreEachSubscribedAndNotTheOneWhoAddedThem()
        {
            _f.Emails["29:admin"] = "admin@example.com";
            _f.Emails["29:dina"] = "dina@example.com";
            _f.Emails["29:egor"] = "egor@example.com";

            // membersAdded includes the bot's own id "28:bot", the same as recipient. The sender
            // "29:admin" is not in the list, and the test expects no record for it.
            await _f.PostActivityAsync(new
            {
                type = "conversationUpdate", id = "u2", serviceUrl = _f.ConnectorUrl, channelId = "msteams",
                from = new { id = "29:admin" }, recipient = new { id = "28:bot", name = "PilotBot" }, conversation = new { id = "a:group" },
                membersAdded = new[] { new { id = "28:bot" }, new { id = "29:dina" }, new { id = "29:egor" } },
            });

            // Exactly two replies are read. Their order is not asserted, so each email is searched
            // for in both texts.
            var replies = new[] { (string)(await _f.NextPostedAsync()).Activity["text"], (string)(await _f.NextPostedAsync()).Activity["text"] };
            Assert.Contains(replies, text => text.Contains("dina@example.com"));
            Assert.Contains(replies, text => text.Contains("egor@example.com"));
            Assert.Equal("29:dina", _f.Stored("dina@example.com").UserId);
            Assert.Equal("29:egor", _f.Stored("egor@example.com").UserId);
            Assert.Null(_f.Stored("admin@example.com"));
        }

        [Fact]
        public async Task AddonNotifySendsTextTypeAndTitleToTheStoredConversation()
        {
            _f.Emails["29:boris"] = "boris@example.com";
            await _f.PostActivityAsync(Message("29:boris", "a:boris"));
            await _f.NextPostedAsync();
            // The addon takes the bot address from these saved settings, so Notify below reaches
            // this fixture's bot.
            new AddonSettingsProvider().SaveSettings(new AddonSettings { BotUrl = _f.BotUrl });

            new TeamsNotificationAddon().Notify(new NotificationMessage
            {
                Text = "Task assigned",
                User = new UserInfo { Name = "Boris", Email = "boris@example.com" },
                PilotObject = new PilotObjectInfo { TypeTitle = "Document", ObjectTitle = "Drawing 42" },
            });

            var (path, activity) = await _f.NextPostedAsync();
            Assert.Equal("/v3/conversations/a:boris/activities", Uri.UnescapeDataString(path));
            // Expected layout: the message text, three spaces and a newline, then "TypeTitle.
            // ObjectTitle".
            Assert.Equal("Task assigned   \nDocument. Drawing 42", (string)activity["text"]);
            Assert.Equal("29:boris", (string)activity["recipient"]["id"]);
            Assert.Equal("28:bot", (string)activity["from"]["id"]);
        }

        [Fact]
        public async Task NotificationForAnUnsubscribedEmailSendsNothing()
        {
            // The message is serialized with the same byte utility and posted raw, without going
            // through the addon.
            var data = NotificationMessageToByteArrayUtil.ConvertToByteArray(new NotificationMessage
            {
                Text = "Task assigned",
                User = new UserInfo { Email = "nobody@example.com" },
                PilotObject = new PilotObjectInfo { TypeTitle = "Document", ObjectTitle = "Drawing 42" },
            });

            var response = await _f.Http.PostAsync(_f.BotUrl + "/api/notify", new ByteArrayContent(data));

            response.EnsureSuccessStatusCode();
            // TryRead does not wait, so it only sees activities already posted when the response
            // came back.
            Assert.False(_f.Posted.Reader.TryRead(out _));
        }

        [Fact]
        public async Task FailingTurnGoesToOnTurnErrorWhichTellsTheUserAndSendsATrace()
        {
            // A conversation update with no recipient fails in the bot before its own error handling.
            var response = await _f.PostActivityAsync(new
            {
                type = "conversationUpdate", id = "u1", serviceUrl = _f.ConnectorUrl, channelId = "msteams",
                from = new { id = "29:carl" }, conversation = new { id = "a:carl" }, membersAdded = new[] { new { id = "29:carl" } },
            });

            // The request still succeeds because the failure is handled inside the turn.
            response.EnsureSuccessStatusCode();
            Assert.Equal("The bot encountered an error or bug.", (string)(await _f.NextPostedAsync()).Activity["text"]);
            // The second posted activity is consumed but not checked; the trace is expected to be
            // the third.
            await _f.NextPostedAsync();
            var trace = (await _f.NextPostedAsync()).Activity;
            Assert.Equal("trace", (string)trace["type"]);
            Assert.Equal("TurnError", (string)trace["label"]);
            Assert.Equal("29:carl", (string)trace["recipient"]["id"]);
        }
    }
}
