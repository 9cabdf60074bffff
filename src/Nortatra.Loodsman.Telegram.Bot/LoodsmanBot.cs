/*
 * Telegram bot that binds chats to phone numbers and delivers notifications by phone. The
 * constructor reads the bot settings, optionally routes traffic through a proxy, and starts
 * polling with HandleUpdate and HandleError until Dispose cancels _receiving. HandleUpdate stores
 * or refreshes a Subscriber when users share their own contact, and otherwise asks them for it.
 * SendMessage compares the digits of the notification's phone with the digits of each stored phone
 * and sends the text to the chat it finds. The bot is registered as a singleton, so each call
 * opens its own DI scope to get a repository and its scoped DbContext.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Nortatra.Loodsman.Common;
using Nortatra.Loodsman.NotificationService.Common.Models;
using Nortatra.Loodsman.Telegram.Bot.Common.Utils;
using Nortatra.Loodsman.Telegram.Bot.EntityFramework;
using Nortatra.Loodsman.Telegram.Bot.Repositories;
using Telegram.Bot;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.ReplyMarkups;

namespace Nortatra.Loodsman.Telegram.Bot
{
    /// <summary>
    /// Бот: подписывает пользователей по их контакту и отправляет им уведомления
    /// </summary>
    public class LoodsmanBot : ILoodsmanBot, IDisposable
    {
        private ILogger<LoodsmanBot> _logger;
        private IServiceScopeFactory _scopeFactory;
        private TelegramBotClient _client;
        /// <summary>
        /// Its token goes to StartReceiving, and cancelling it in Dispose stops the polling.
        /// </summary>
        private CancellationTokenSource _receiving = new CancellationTokenSource();

        public LoodsmanBot(ILogger<LoodsmanBot> logger, IServiceScopeFactory scopeFactory)
        {
            _logger = logger;
            _scopeFactory = scopeFactory;

            var settings = SettingsUtils.GetSettings();
            // Stays null when no proxy is used, so the client is built without a supplied
            // HttpClient.
            HttpClient httpClient = null;
            if (settings.UseProxy)
            {
                var proxy = new WebProxy(settings.ProxyAddress, settings.ProxyPort);
                if (settings.ProxyAuthRequired)
                    proxy.Credentials = new NetworkCredential(settings.ProxyUser, settings.ProxySecurePassword.DecryptAes());
                httpClient = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = true });
            }
            // An empty BaseUrl becomes null, so that the client falls back to its default Bot API
            // server.
            var baseUrl = string.IsNullOrEmpty(settings.BaseUrl) ? null : settings.BaseUrl;
            _client = new TelegramBotClient(new TelegramBotClientOptions(settings.Token, baseUrl), httpClient);

            // Updates are received until the bot is disposed with the host.
            _client.StartReceiving(HandleUpdate, HandleError, new ReceiverOptions(), _receiving.Token);
        }

        public async Task<string> GetMyUserName()
        {
            var me = await _client.GetMe();
            return me.Username;
        }

        public async Task SendMessage(NotificationMessage notificationMessage)
        {
            // Only digits are compared, so "+12 (34) 5-6" and "123456" match; a missing or
            // digit-free phone gives "" and skips the lookup, which ends in the warning below.
            var phone = Digits(notificationMessage.User?.Phone);
            Subscriber subscriber;
            using (var scope = _scopeFactory.CreateScope())
            {
                var repository = scope.ServiceProvider.GetRequiredService<IRepository<Subscriber>>();
                // Get takes a Func, so the rows are loaded and filtered in memory, which is what
                // lets Digits run on the stored phones; if two chats share a phone, the first one
                // returned wins.
                subscriber = phone.Length == 0 ? null : repository.Get(s => Digits(s.Phone) == phone).FirstOrDefault();
            }
            if (subscriber == null)
            {
                _logger.LogWarning("No subscriber with phone {Phone}; message not sent", notificationMessage.User?.Phone);
                return;
            }
            await _client.SendMessage(subscriber.ChatId, notificationMessage.Text);
        }

        private async Task HandleUpdate(ITelegramBotClient client, Update update, CancellationToken cancellationToken)
        {
            var message = update.Message;
            if (message == null)
                return;

            // Only the user's own contact subscribes them
            if (message.Contact != null && message.Contact.UserId == message.From?.Id)
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var repository = scope.ServiceProvider.GetRequiredService<IRepository<Subscriber>>();
                    // The row is looked up by chat id, so sharing the contact again updates the
                    // phone and name instead of adding a second row for the chat.
                    var subscriber = repository.FindById(message.Chat.Id);
                    var isNew = subscriber == null;
                    subscriber = subscriber ?? new Subscriber { ChatId = message.Chat.Id };
                    subscriber.Phone = message.Contact.PhoneNumber;
                    // Trim drops the joining space when a part is empty, so "First" with no last
                    // name becomes "First", not "First ".
                    subscriber.Name = $"{message.Contact.FirstName} {message.Contact.LastName}".Trim();
                    if (isNew)
                        repository.Create(subscriber);
                    else
                        repository.Update(subscriber);
                }
                _logger.LogInformation("Subscribed chat {ChatId}", message.Chat.Id);
                // ReplyKeyboardRemove hides the share-contact button once the chat is subscribed.
                await client.SendMessage(message.Chat.Id, "You will receive notifications here.",
                    replyMarkup: new ReplyKeyboardRemove(), cancellationToken: cancellationToken);
                return;
            }

            // Any other message, such as text or a command, receives this prompt; OneTimeKeyboard
            // hides the button after one press.
            var keyboard = new ReplyKeyboardMarkup(KeyboardButton.WithRequestContact("Share contact")) { ResizeKeyboard = true, OneTimeKeyboard = true };
            await client.SendMessage(message.Chat.Id, "Share your contact to receive notifications.",
                replyMarkup: keyboard, cancellationToken: cancellationToken);
        }

        private async Task HandleError(ITelegramBotClient client, Exception exception, HandleErrorSource source, CancellationToken cancellationToken)
        {
            _logger.LogError(exception, "Telegram error ({Source})", source);
            // The receiver polls again at once: wait a little while the server cannot be reached
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ContinueWith(t => { });
        }

        private static string Digits(string phone)
        {
            // Null is treated as empty and gives "".
            return new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
        }

        public void Dispose()
        {
            _receiving.Cancel();
        }
    }
}
