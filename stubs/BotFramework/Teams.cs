// Stand-in for the Bot Framework Teams helpers (Microsoft.Bot.Builder.Teams): asks the channel at the
// activity's serviceUrl for a member of the conversation.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Bot.Schema;

namespace Microsoft.Bot.Builder.Teams
{
    public static class TeamsInfo
    {
        public static Task<TeamsChannelAccount> GetMemberAsync(ITurnContext turnContext, string userId, CancellationToken cancellationToken = default)
        {
            return ((TurnContext)turnContext).Connector.Conversations.GetConversationMemberAsync<TeamsChannelAccount>(turnContext.Activity.Conversation.Id, userId, cancellationToken);
        }
    }
}
