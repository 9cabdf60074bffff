// Stand-in for the Bot Framework bot builder (Microsoft.Bot.Builder): runs a bot on one incoming activity
// and sends its replies to the conversation at the activity's serviceUrl.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Bot.Connector;
using Microsoft.Bot.Schema;

namespace Microsoft.Bot.Builder
{
    public interface IBot
    {
        Task OnTurnAsync(ITurnContext turnContext, CancellationToken cancellationToken = default);
    }

    public interface ITurnContext
    {
        Activity Activity { get; }

        Task SendActivityAsync(IActivity activity, CancellationToken cancellationToken = default);

        Task SendActivityAsync(string textReplyToSend, CancellationToken cancellationToken = default);

        Task TraceActivityAsync(string name, object value = null, string valueType = null, string label = null, CancellationToken cancellationToken = default);
    }

    public interface ITurnContext<out T> : ITurnContext where T : IActivity
    {
        new T Activity { get; }
    }

    public class TurnContext : ITurnContext
    {
        public TurnContext(Activity activity, ConnectorClient connector)
        {
            Activity = activity;
            Connector = connector;
        }

        public Activity Activity { get; }

        internal ConnectorClient Connector { get; }

        /// <summary>A reply goes to the incoming activity's conversation, from its recipient to its sender.</summary>
        public Task SendActivityAsync(IActivity activity, CancellationToken cancellationToken = default)
        {
            var reply = (Activity)activity;
            // This stub fills only the fields the reply leaves null, whereas the real turn context
            // sets channel, service URL, conversation, sender and recipient from the incoming
            // activity regardless.
            reply.ChannelId ??= Activity.ChannelId;
            reply.ServiceUrl ??= Activity.ServiceUrl;
            reply.Conversation ??= Activity.Conversation;
            reply.From ??= Activity.Recipient;
            reply.Recipient ??= Activity.From;
            reply.ReplyToId ??= Activity.Id;
            return Connector.Conversations.SendToConversationAsync(reply.Conversation.Id, reply, cancellationToken);
        }

        public Task SendActivityAsync(string textReplyToSend, CancellationToken cancellationToken = default)
        {
            return SendActivityAsync(MessageFactory.Text(textReplyToSend), cancellationToken);
        }

        public Task TraceActivityAsync(string name, object value = null, string valueType = null, string label = null, CancellationToken cancellationToken = default)
        {
            var trace = new Activity { Type = "trace", Name = name, Value = value, ValueType = valueType, Label = label };
            // This stub sends trace activities to every channel, whereas the real adapter passes
            // them on only when the channel is the emulator.
            return SendActivityAsync(trace, cancellationToken);
        }
    }

    internal class TurnContext<T> : TurnContext, ITurnContext<T> where T : IActivity
    {
        public TurnContext(TurnContext inner) : base(inner.Activity, inner.Connector)
        {
        }

        T ITurnContext<T>.Activity => (T)(IActivity)Activity;
    }

    /// <summary>Sends each incoming activity to the handler for its type.</summary>
    public class ActivityHandler : IBot
    {
        public virtual async Task OnTurnAsync(ITurnContext turnContext, CancellationToken cancellationToken = default)
        {
            var activity = turnContext.Activity;
            if (activity.Type == "message")
            {
                await OnMessageActivityAsync(new TurnContext<IMessageActivity>((TurnContext)turnContext), cancellationToken);
            }
            else if (activity.Type == "conversationUpdate" && activity.MembersAdded != null && activity.MembersAdded.Count > 0)
            {
                await OnMembersAddedAsync(activity.MembersAdded, new TurnContext<IConversationUpdateActivity>((TurnContext)turnContext), cancellationToken);
            }
        }

        protected virtual Task OnMessageActivityAsync(ITurnContext<IMessageActivity> turnContext, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        protected virtual Task OnMembersAddedAsync(IList<ChannelAccount> membersAdded, ITurnContext<IConversationUpdateActivity> turnContext, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }

    public static class MessageFactory
    {
        public static Activity Text(string text)
        {
            return new Activity { Type = "message", Text = text };
        }
    }
}
