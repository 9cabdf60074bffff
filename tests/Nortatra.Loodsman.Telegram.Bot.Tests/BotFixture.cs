/*
 * Runs, for the test class that uses it, a local Telegram Bot API server and the bot's host on
 * loopback ports, then shuts both down. InitializeAsync starts the API server first, saves bot
 * settings that point at it, and only then builds and starts the host against a temporary SQLite
 * file. Warnings from the host are copied into Log. Tests push updates with QueueUpdate and read
 * what the bot sent with Sent or WaitSent, which both call the API server's test routes.
 * DisposeAsync stops the host before the API server and clears SQLite pools so the database file
 * can be deleted.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Nortatra.Loodsman.Telegram.Bot.Common.Models;
using Nortatra.Loodsman.Telegram.Bot.Common.Utils;
using TelegramBotApi;
using Xunit;

namespace Nortatra.Loodsman.Telegram.Bot.Tests
{
    /// <summary>
    /// The Bot API stand-in and the bot's own host (settings in the appsettings.json beside Nortatra.Loodsman.Telegram.Bot.Common.dll), on free ports.
    /// </summary>
    public class BotFixture : IAsyncLifetime
    {
        /// <summary>
        /// These are null until InitializeAsync has run.
        /// </summary>
        public string ApiUrl, BotUrl;
        public IHost Host;
        /// <summary>
        /// Filled by QueueLoggerProvider from the host's threads, so it needs a concurrent
        /// collection; tests search it with Contains.
        /// </summary>
        public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        private WebApplication _api;
        private readonly HttpClient _http = new HttpClient();
        /// <summary>
        /// Each fixture instance gets its own file name, so fixtures never share subscriber data;
        /// DisposeAsync deletes the file.
        /// </summary>
        private readonly string _db = Path.Combine(Path.GetTempPath(), $"loodsman-bot-{Guid.NewGuid():N}.db");

        public async Task InitializeAsync()
        {
            ApiUrl = $"http://127.0.0.1:{FreePort()}";
            // The bot user name given here is what the bot's /api/test answer is expected to
            // report.
            _api = TelegramBotApiServer.Create(new[] { "--urls", ApiUrl, "--BotUserName", "loodsman_test_bot", "--Logging:LogLevel:Default=Warning" });
            await _api.StartAsync();

            var port = FreePort();
            BotUrl = $"http://127.0.0.1:{port}";
            var settingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            // The settings file is overwritten with an empty object before the bot settings are
            // saved into it; BaseUrl points the bot at the local API server and ListenPort at the
            // second free port.
            File.WriteAllText(settingsPath, "{}");
            // If saving fails, setup fails and so does every test in the class.
            Assert.True(SettingsUtils.TrySaveSettings(new BotSettings { Token = "123456:TEST", ListenPort = port, BaseUrl = ApiUrl }, out _));

            // The connection string override sends subscriber data to the temporary file.
            Host = Program.CreateHostBuilder(new[] { $"--ConnectionStrings:Subscribers=Data Source={_db}" })
                .ConfigureLogging(logging => logging.AddProvider(new QueueLoggerProvider(Log)))
                .Build();
            Program.Prepare(Host);
            await Host.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await Host.StopAsync();
            Host.Dispose();
            await _api.StopAsync();
            // Pooled connections keep the file open, so the pools must be cleared before
            // File.Delete.
            SqliteConnection.ClearAllPools();
            File.Delete(_db);
        }

        /// <summary>
        /// A non-success status becomes an HttpRequestException.
        /// </summary>
        public async Task QueueUpdate(string json)
        {
            var response = await _http.PostAsync(ApiUrl + "/test/updates", new StringContent(json, Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Returns the API server's whole list of sent messages on each call; the cast throws if
        /// the body is not a JSON array.
        /// </summary>
        public async Task<JsonArray> Sent() => (JsonArray)JsonNode.Parse(await _http.GetStringAsync(ApiUrl + "/test/sent"));

        /// <summary>
        /// Polls up to 100 times, 100 ms apart (about ten seconds plus request time), for a message
        /// whose chatId and text both match exactly. A match sent earlier counts, so an already
        /// sent text returns at once; otherwise TimeoutException.
        /// </summary>
        public async Task<JsonNode> WaitSent(long chatId, string text)
        {
            for (var i = 0; i < 100; i++)
            {
                var found = (await Sent()).FirstOrDefault(m => (long)m["chatId"] == chatId && (string)m["text"] == text);
                if (found != null)
                    return found;
                await Task.Delay(100);
            }
            throw new TimeoutException($"nothing sent to {chatId}: {text}");
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free port, which is read and then released so the
        /// caller can bind it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// One object is both the provider and the logger for every category. Only Warning and
        /// above are kept, each as "Level: message exceptionMessage"; scopes are ignored.
        /// </summary>
        private class QueueLoggerProvider : ILoggerProvider, ILogger
        {
            private readonly ConcurrentQueue<string> _log;
            public QueueLoggerProvider(ConcurrentQueue<string> log) { _log = log; }
            public ILogger CreateLogger(string categoryName) => this;
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (IsEnabled(logLevel))
                    _log.Enqueue($"{logLevel}: {formatter(state, exception)} {exception?.Message}");
            }
            public void Dispose() { }
        }
    }
}
