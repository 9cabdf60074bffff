/*
 * Telegram bot that subscribes chats by the user's own shared contact and delivers notifications
 * by phone number. The constructor reads the "Telegram" configuration section, sets up a proxy
 * when an address is given, and polls with OnUpdate and OnError until the host begins stopping.
 * OnUpdate stores or refreshes a Subscriber from a shared contact and otherwise asks for one.
 * SendMessage matches the digits of the notification's phone against the digits of the stored
 * phones and sends the text together with the object's type and title. Repositories are taken from
 * a new DI scope on every call.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Nortatra.Pilot.NotificationEx.Common;
using Nortatra.Pilot.NotificationEx.Common.Extentions;
using Nortatra.Pilot.Telegram.Bot.Models;
using Nortatra.Pilot.Telegram.Bot.Repositories;
using Telegram.Bot;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.ReplyMarkups;

namespace Nortatra.Pilot.Telegram.Bot
{
    /// <summary>
    /// Subscribes users by their shared contact and sends them the notifications addressed to their phone.
    /// </summary>
    public class PilotBot
    {
        private ILogger<PilotBot> _logger;
        private IServiceScopeFactory _scopeFactory;
        private TelegramBotClient _client;

        public PilotBot(IConfiguration configuration, ILogger<PilotBot> logger, IServiceScopeFactory scopeFactory, IHostApplicationLifetime lifetime)
        {
            _logger = logger;
            _scopeFactory = scopeFactory;

            var settings = configuration.GetSection("Telegram").Get<BotSettings>();
            var handler = new HttpClientHandler();
            if (!string.IsNullOrEmpty(settings.ProxyAddress))
            {
                var proxy = new WebProxy(settings.ProxyAddress, settings.ProxyPort);
                // Credentials are set only when a user name is given; the keyless DecryptAes uses
                // AesEx's built-in key.
                if (!string.IsNullOrEmpty(settings.ProxyUser))
                {
                    proxy.Credentials = new NetworkCredential(settings.ProxyUser, settings.ProxySecurePassword.DecryptAes());
                }
                handler.Proxy = proxy;
                handler.UseProxy = true;
            }

            // An empty BaseUrl becomes null, so the client uses its default Bot API server.
            var options = new TelegramBotClientOptions(settings.Token, string.IsNullOrEmpty(settings.BaseUrl) ? null : settings.BaseUrl);
            _client = new TelegramBotClient(options, new HttpClient(handler));
            // Polls for updates until the host stops.
            _client.StartReceiving(OnUpdate, OnError, new ReceiverOptions(), lifetime.ApplicationStopping);

            _logger.LogInformation("PilotBot instance created");
        }

        public async Task<string> GetMyUserName()
        {
            return (await _client.GetMe()).Username;
        }

        public async Task SendMessage(NotificationMessage notificationMessage)
        {
            // Only digits are compared, so "+12 (34) 5-6" matches a stored "123456"; a missing
            // phone gives "", which matches only stored phones that have no digits.
            string phone = Digits(notificationMessage.User?.Phone);
            Subscriber subscriber;
            using (var scope = _scopeFactory.CreateScope())
            {
                // The Func predicate makes the filter run in memory over all rows; the first match
                // wins if several chats share a phone.
                subscriber = scope.ServiceProvider.GetRequiredService<IRepository<Subscriber>>().Get(s => Digits(s.Phone) == phone).FirstOrDefault();
            }

            if (subscriber == null)
            {
                _logger.LogInformation($"Subscriber with phone [{notificationMessage.User?.Phone}] not found");
                return;
            }

            // PilotObject is dereferenced without a null check; for example, Text "X changed" with
            // "Task" and "Pump drawing" gives "X changed   \nTask. Pump drawing".
            string message = $"{notificationMessage.Text}   \n{notificationMessage.PilotObject.TypeTitle}. {notificationMessage.PilotObject.ObjectTitle}";
            await _client.SendMessage(subscriber.ChatId, message);
        }

        private async Task OnUpdate(ITelegramBotClient client, Update update, CancellationToken cancellationToken)
        {
            var message = update.Message;
            if (message == null) return;

            // Only the user's own contact subscribes them.
            if (message.Contact == null || message.Contact.UserId != message.From?.Id)
            {
                var keyboard = new ReplyKeyboardMarkup(KeyboardButton.WithRequestContact("Share contact")) { ResizeKeyboard = true, OneTimeKeyboard = true };
                await client.SendMessage(message.Chat.Id, "Share your contact to receive notifications.", replyMarkup: keyboard, cancellationToken: cancellationToken);
                return;
            }

            using (var scope = _scopeFactory.CreateScope())
            {
                var repository = scope.ServiceProvider.GetRequiredService<IRepository<Subscriber>>();
                // The lookup by chat id makes a repeated share update the existing row instead of
                // adding a second one.
                var subscriber = repository.FindById(message.Chat.Id);
                if (subscriber == null)
                {
                    // Trim drops the joining space when the first or last name is empty.
                    repository.Create(new Subscriber { ChatId = message.Chat.Id, Phone = message.Contact.PhoneNumber, Name = $"{message.Contact.FirstName} {message.Contact.LastName}".Trim() });
                }
                else
                {
                    subscriber.Phone = message.Contact.PhoneNumber;
                    subscriber.Name = $"{message.Contact.FirstName} {message.Contact.LastName}".Trim();
                    repository.Update(subscriber);
                }
            }
            _logger.LogInformation($"Subscribed chat [{message.Chat.Id}] with phone [{message.Contact.PhoneNumber}]");

            // ReplyKeyboardRemove hides the share-contact button after subscribing.
            await client.SendMessage(message.Chat.Id, "You are subscribed to notifications.", replyMarkup: new ReplyKeyboardRemove(), cancellationToken: cancellationToken);
        }

        private async Task OnError(ITelegramBotClient client, Exception exception, HandleErrorSource source, CancellationToken cancellationToken)
        {
            _logger.LogError(exception, "Error on receiving updates");
            // The receiver polls again at once: wait a little while the server cannot be reached
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ContinueWith(t => { });
        }

        /// <summary>
        /// Null is treated as empty; "+1 (2) 3" gives "123".
        /// </summary>
        private static string Digits(string phone) => new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
    }
}
