// Stand-in for the Telegram Bot API server, for runs and tests on this machine (not Telegram's code).
// Serves /bot{token}/{method} for the methods the bots call (getMe, getUpdates, sendMessage,
// deleteWebhook), answering from its own state, and two calls of its own:
//   POST /test/updates {"chatId":123,"firstName":"Ann","text":"/start"} or {..., "phone":"79001234567"}
//        queues an update from that user (a text, or the user's own shared contact);
//   GET  /test/sent    lists every sendMessage as {"chatId":123,"text":"...","replyMarkup":<json or null>}.
// The bot's user name comes from the configuration key BotUserName.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace TelegramBotApi
{
    /// <summary>
    /// Keeps one in-memory state for all callers behind a lock, and a waiting getUpdates wakes as
    /// soon as QueueUpdate adds an update. Unlike Telegram, which refuses an unknown token with
    /// 401, this server answers any token, and every token reads the same update queue and writes
    /// to the same log of sent messages.
    /// </summary>
    public static class TelegramBotApiServer
    {
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var state = new BotApiState(app.Configuration["BotUserName"] ?? "local_bot");

            app.MapMethods("/bot{token}/{method}", new[] { "GET", "POST" }, async (HttpContext context, string token, string method) =>
            {
                var parameters = await ReadParameters(context.Request);
                JsonNode result;
                switch (method.ToLowerInvariant())
                {
                    case "getme":
                        result = state.BotUser(token);
                        break;
                    case "getupdates":
                        result = await state.GetUpdates(Long(parameters, "offset") ?? 0, (int)(Long(parameters, "limit") ?? 100),
                            (int)(Long(parameters, "timeout") ?? 0), context.RequestAborted);
                        break;
                    case "sendmessage":
                        // A missing chat_id becomes chat 0 and a missing text stays null; both are
                        // logged and answered as sent, where Telegram refuses an unknown chat or
                        // an empty text with error 400.
                        result = state.SendMessage(token, Long(parameters, "chat_id") ?? 0, parameters["text"]?.ToString(), parameters["reply_markup"]);
                        break;
                    case "deletewebhook":
                        result = true;
                        break;
                    default:
                        return Results.Json(new JsonObject { ["ok"] = false, ["error_code"] = 404, ["description"] = "Not Found" }, statusCode: 404);
                }
                return Results.Json(new JsonObject { ["ok"] = true, ["result"] = result });
            });

            app.MapPost("/test/updates", async (HttpContext context) =>
            {
                var body = (JsonObject)await ReadJson(context.Request);
                return Results.Json(state.QueueUpdate(Long(body, "chatId") ?? 0, body["firstName"]?.ToString(),
                    body["text"]?.ToString(), body["phone"]?.ToString()));
            });

            app.MapGet("/test/sent", () => Results.Json(state.Sent()));

            return app;
        }

        private static async Task<JsonObject> ReadParameters(HttpRequest request)
        {
            var parameters = new JsonObject();
            foreach (var item in request.Query)
                parameters[item.Key] = item.Value.ToString();
            if (request.HasFormContentType)
            {
                foreach (var item in await request.ReadFormAsync())
                    parameters[item.Key] = item.Value.ToString();
            }
            else if (await ReadJson(request) is JsonObject json)
            {
                foreach (var item in json.ToList())
                {
                    json.Remove(item.Key);
                    parameters[item.Key] = item.Value;
                }
            }
            return parameters;
        }

        private static async Task<JsonNode> ReadJson(HttpRequest request)
        {
            var text = await new StreamReader(request.Body).ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        }

        // Numbers come as JSON numbers, or as text from a query string or a form.
        private static long? Long(JsonObject parameters, string name)
        {
            var node = parameters[name];
            if (node == null)
                return null;
            if (node is JsonValue value && value.TryGetValue(out long number))
                return number;
            return long.TryParse(node.ToString(), out number) ? number : null;
        }

        private class BotApiState
        {
            private readonly object _lock = new object();
            private readonly string _userName;
            private readonly List<(long Id, JsonObject Update)> _updates = new List<(long, JsonObject)>();
            private readonly JsonArray _sent = new JsonArray();
            private long _nextUpdateId = 1;
            private long _nextMessageId = 1;
            private TaskCompletionSource _queued = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            public BotApiState(string userName)
            {
                _userName = userName;
            }

            // As with Telegram, the bot's id is the number before the colon of its token.
            public JsonObject BotUser(string token)
            {
                long.TryParse(token.Split(':')[0], out var id);
                return new JsonObject { ["id"] = id, ["is_bot"] = true, ["first_name"] = _userName, ["username"] = _userName };
            }

            public async Task<JsonArray> GetUpdates(long offset, int limit, int timeout, CancellationToken cancellation)
            {
                var deadline = DateTime.UtcNow.AddSeconds(timeout);
                while (true)
                {
                    Task queued;
                    lock (_lock)
                    {
                        // An offset confirms every update before it.
                        if (offset > 0)
                            _updates.RemoveAll(u => u.Id < offset);
                        // A negative offset gives the last -offset updates (for example, -1 gives
                        // the newest one) but forgets none of the updates before them, where
                        // Telegram drops those.
                        var pending = offset < 0 ? _updates.Skip(Math.Max(0, _updates.Count + (int)offset)) : _updates;
                        var answer = pending.Take(limit).Select(u => (JsonNode)u.Update.DeepClone()).ToArray();
                        if (answer.Length > 0 || DateTime.UtcNow >= deadline || cancellation.IsCancellationRequested)
                            return new JsonArray(answer);
                        queued = _queued.Task;
                    }
                    var wait = deadline - DateTime.UtcNow;
                    await Task.WhenAny(queued, Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.Zero, cancellation));
                }
            }

            public JsonObject SendMessage(string token, long chatId, string text, JsonNode replyMarkup)
            {
                // A form sends the markup as JSON text.
                if (replyMarkup is JsonValue markupText && markupText.TryGetValue(out string raw))
                    replyMarkup = JsonNode.Parse(raw);
                lock (_lock)
                {
                    _sent.Add(new JsonObject { ["chatId"] = chatId, ["text"] = text, ["replyMarkup"] = replyMarkup?.DeepClone() });
                    return new JsonObject
                    {
                        ["message_id"] = _nextMessageId++,
                        ["from"] = BotUser(token),
                        ["chat"] = new JsonObject { ["id"] = chatId, ["type"] = "private" },
                        ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        ["text"] = text
                    };
                }
            }

            public JsonObject QueueUpdate(long chatId, string firstName, string text, string phone)
            {
                var message = new JsonObject
                {
                    ["from"] = new JsonObject { ["id"] = chatId, ["is_bot"] = false, ["first_name"] = firstName },
                    ["chat"] = new JsonObject { ["id"] = chatId, ["type"] = "private", ["first_name"] = firstName },
                    ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                };
                if (phone != null)
                    message["contact"] = new JsonObject { ["phone_number"] = phone, ["first_name"] = firstName, ["user_id"] = chatId };
                else
                    message["text"] = text;
                lock (_lock)
                {
                    message["message_id"] = _nextMessageId++;
                    var update = new JsonObject { ["update_id"] = _nextUpdateId, ["message"] = message };
                    _updates.Add((_nextUpdateId++, update));
                    _queued.TrySetResult();
                    _queued = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    return (JsonObject)update.DeepClone();
                }
            }

            public JsonArray Sent()
            {
                lock (_lock)
                {
                    return (JsonArray)_sent.DeepClone();
                }
            }
        }
    }
}
