/*
 * Registers Teams users for notifications by saving the conversation they have with the bot. When
 * a user is added to a conversation or sends a message, AddConversation asks Teams for the
 * member's profile. It then creates or refreshes the Conversation row keyed by that member's email
 * and replies with a subscription confirmation naming the email. PilotController later reads these
 * rows to send proactive messages, so the stored service URL, conversation id and account ids must
 * reflect the latest turn.
 */
using Microsoft.Bot.Builder;
using Microsoft.Extensions.Logging;
using Nortatra.Pilot.Teams.Bot.Models;
using Nortatra.Pilot.Teams.Bot.Repositories;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Bot.Schema;
using Microsoft.Bot.Builder.Teams;

namespace Nortatra.Pilot.Teams.Bot
{
    /// <summary>
    /// Бот для приёма уведомлений
    /// </summary>
    public class PilotBot : ActivityHandler
    {
        private ILogger<PilotBot> _logger;

        private IBotRepository _botRepository;        

        public PilotBot(ILogger<PilotBot> logger, IBotRepository botRepository)
        {
            _logger = logger;
            _botRepository = botRepository;

            _logger.LogInformation($"PilotBot instance created");
        }

        protected override async Task OnMembersAddedAsync(IList<ChannelAccount> membersAdded, ITurnContext<IConversationUpdateActivity> turnContext, CancellationToken cancellationToken)
        {
            _logger.LogInformation($"OnMembersAddedAsync ...");

            // The bot can appear among the added members, so its own id, which is the activity
            // recipient, is skipped.
            foreach (var member in membersAdded)
            {
                if (member.Id != turnContext.Activity.Recipient.Id)
                {
                    await AddConversation(turnContext, member.Id, cancellationToken);
                }
            }
        }

        protected override async Task OnMessageActivityAsync(ITurnContext<IMessageActivity> turnContext, CancellationToken cancellationToken)
        {
            _logger.LogInformation($"OnMessageActivityAsync ...");

            // Every message re-registers the sender, which refreshes a stale service URL or
            // conversation id and repeats the confirmation reply.
            await AddConversation(turnContext, turnContext.Activity.From.Id, cancellationToken);

            await base.OnMessageActivityAsync(turnContext, cancellationToken);
        }

        private async Task AddConversation(ITurnContext turnContext, string userId, CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogInformation($"Get user info ...");

                // The email used as the storage key comes from this Teams member lookup.
                var userInfo = await TeamsInfo.GetMemberAsync(turnContext, userId, cancellationToken);

                _logger.LogInformation($"Get user info ...");

                _logger.LogInformation($"[{userInfo.Id}] - [{userInfo.Name}] - [{userInfo.Email}]");

                if (userInfo != null)
                {
                    // Email is the primary key, so each user has one stored conversation, and
                    // registering from a different conversation overwrites the earlier one.
                    var conversation = _botRepository.FindById(userInfo.Email);

                    if (conversation == null)
                    {
                        _logger.LogInformation($"Conversation with user not found");

                        conversation = new Conversation()
                        {
                            ConversationId = turnContext.Activity.Conversation.Id,
                            BotId = turnContext.Activity.Recipient.Id,
                            BotName = turnContext.Activity.Recipient.Name,
                            UserId = userInfo.Id,
                            UserName = userInfo.Name,
                            ServiceUrl = turnContext.Activity.ServiceUrl,
                            UserEmail = userInfo.Email
                        };

                        _botRepository.Create(conversation);
                    }
                    else
                    {
                        // The email is left as is because it is the key; every other field is
                        // taken from the current turn.
                        conversation.ConversationId = turnContext.Activity.Conversation.Id;
                        conversation.BotId = turnContext.Activity.Recipient.Id;
                        conversation.BotName = turnContext.Activity.Recipient.Name;
                        conversation.UserId = userInfo.Id; 
                        conversation.UserName = userInfo.Name;
                        conversation.ServiceUrl = turnContext.Activity.ServiceUrl;
                        _botRepository.Update(conversation);
                    }

                    // Sent after storing, in both the new and the updated case.
                    await turnContext.SendActivityAsync(MessageFactory.Text($"Вы подписаны на уведомления Pilot-ICE по адресу {userInfo.Email}."), cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so the user gets no confirmation and the
                // adapter's OnTurnError handler is not reached.
                _logger.LogError(ex, "Error on add member");
            }
        }
    }
}
