/*
 * Declares the bot operations the controllers rely on: the test endpoint reports the bot's own
 * user name, and the notify endpoint sends each decrypted NotificationMessage through SendMessage.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Nortatra.Loodsman.NotificationService.Common.Models;
using System.Threading.Tasks;
using Telegram.Bot;
using Telegram.Bot.Args;
using Telegram.Bot.Requests;
using Telegram.Bot.Requests.Abstractions;
using Nortatra.Loodsman.Common;
using System.Net.Http;
using System.Net.Http.Headers;

using DBModel = Nortatra.Loodsman.Telegram.Bot.EntityFramework.DataBaseModel;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Types.ReplyMarkups;
using Nortatra.Loodsman.Telegram.Bot.Repositories;

namespace Nortatra.Loodsman.Telegram.Bot
{
    public interface ILoodsmanBot
    {
        Task<string> GetMyUserName();
        Task SendMessage(NotificationMessage notificationMessage);
    }
}
