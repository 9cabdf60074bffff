/*
 * Receives notification posts on api/notify and forwards each one to its recipient as a proactive
 * Teams message. The raw body is read into bytes and turned into a NotificationMessage by the
 * shared utility. The recipient's email is then looked up in the conversation store that PilotBot
 * fills. If a stored conversation exists, SendTeamsMessage authenticates with the bot's app
 * credentials and posts into that saved one-to-one chat, and every error is logged without failing
 * the request.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Bot.Builder;
using Microsoft.Bot.Builder.Teams;
using Microsoft.Bot.Connector;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Nortatra.Pilot.NotificationEx.Common;
using Nortatra.Pilot.NotificationEx.Common.Utils;
using Nortatra.Pilot.Teams.Bot.Repositories;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Nortatra.Pilot.Teams.Bot.Controllers
{
    [Route("api/notify")]
    [ApiController]
    public class PilotController : Controller
    {
        private ILogger<PilotController> _logger;

        private IBotRepository _botRepository;

        private string _appId;

        private string _appPass;

        public PilotController(IConfiguration configuration, ILogger<PilotController> logger, IBotRepository botRepository)
        {
            _logger = logger;

            _botRepository = botRepository;

            _appId = configuration["MicrosoftAppId"];

            _logger.LogInformation($"MicrosoftAppId [{_appId}]");

            _appPass = configuration["MicrosoftAppPassword"];

            // Only whether the password is set is logged, never its value.
            _logger.LogInformation($"MicrosoftAppPassword [{(String.IsNullOrEmpty(_appPass) ? "not set" : "***")}]");
        }

        [HttpPost]
        public async Task PostAsync()
        {
            try
            {
                // A request without a Content-Length header, such as a chunked upload, is skipped
                // and answered with an empty success.
                if (Request.ContentLength.HasValue)
                {
                    byte[] buffer;

                    using (var body = new MemoryStream())
                    {
                        await Request.Body.CopyToAsync(body);

                        buffer = body.ToArray();
                    }

                    var notificationMessage = NotificationMessageToByteArrayUtil.ConvertToNotificationMessage(buffer);

                    // A message with no email is dropped silently, and an unknown email is logged
                    // and then dropped.
                    if (!String.IsNullOrEmpty(notificationMessage.User.Email))
                    {
                        var conversation = _botRepository.FindById(notificationMessage.User.Email);

                        if (conversation == null)
                        {
                            _logger.LogInformation($"User with email [{notificationMessage.User.Email} not found]");

                            return;
                        }

                        _logger.LogInformation($"Get mesage from pilot for [{notificationMessage.User.Email}]");

                        await SendTeamsMessage(notificationMessage, conversation);
                    }                    
                }
            }
            catch(Exception ex)
            {
                // Every failure, including an unreadable body or a send error, is only logged, so
                // the caller gets no error status.
                _logger.LogError(ex, "Error on send message");
            }
        }

        private async Task SendTeamsMessage(NotificationMessage notificationMessage, Models.Conversation conversation)
        {
            // Adds the stored service URL to the trusted list so the bearer token is attached to
            // outgoing calls to it.
            AppCredentials.TrustServiceUrl(conversation.ServiceUrl);

            MicrosoftAppCredentials credentials = new MicrosoftAppCredentials(_appId, _appPass);

            // Fetches the token up front, so a credential failure surfaces here before the
            // connector is built.
            await credentials.GetTokenAsync();

            using ConnectorClient connector = new ConnectorClient(new Uri(conversation.ServiceUrl), credentials);

            // For example, Text "Task assigned" with TypeTitle "Task" and ObjectTitle "Report"
            // gives "Task assigned", three spaces and a line break, then "Task. Report".
            string message = $"{notificationMessage.Text}   \n{notificationMessage.PilotObject.TypeTitle}. {notificationMessage.PilotObject.ObjectTitle}";

            Activity activity = MessageFactory.Text(message);

            // There is no incoming turn to reply to, so sender and recipient are rebuilt from the
            // stored record.
            activity.From = new Microsoft.Bot.Schema.ChannelAccount(conversation.BotId, conversation.BotName);

            activity.Recipient = new Microsoft.Bot.Schema.ChannelAccount(conversation.UserId, conversation.UserName);

            activity.Conversation = new ConversationAccount();

            // Targets the personal chat identified by the saved conversation id.
            activity.Conversation.Tenant = null;

            activity.Conversation.IsGroup = false;

            activity.Conversation.Name = "personal";

            activity.Conversation.Id = conversation.ConversationId;

            activity.TextFormat = "xml";
                      
            await connector.Conversations.SendToConversationAsync(activity.Conversation.Id, activity);
        }
    }

}
