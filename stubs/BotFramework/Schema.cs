// Stand-in for the Bot Framework schema (Microsoft.Bot.Schema): only the activity fields the Teams bot
// reads or sets, sent as camelCase JSON like the Bot Framework wire format.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Bot.Schema
{
    public interface IActivity
    {
        string Type { get; set; }
        string Id { get; set; }
        string ServiceUrl { get; set; }
        string ChannelId { get; set; }
        ChannelAccount From { get; set; }
        ChannelAccount Recipient { get; set; }
        ConversationAccount Conversation { get; set; }
    }

    public interface IMessageActivity : IActivity
    {
        string Text { get; set; }
        string TextFormat { get; set; }
    }

    public interface IConversationUpdateActivity : IActivity
    {
        IList<ChannelAccount> MembersAdded { get; set; }
    }

    public class Activity : IMessageActivity, IConversationUpdateActivity
    {
        public string Type { get; set; }
        public string Id { get; set; }
        public string ServiceUrl { get; set; }
        public string ChannelId { get; set; }
        public ChannelAccount From { get; set; }
        public ChannelAccount Recipient { get; set; }
        public ConversationAccount Conversation { get; set; }
        public string ReplyToId { get; set; }
        public string Text { get; set; }
        public string TextFormat { get; set; }
        public IList<ChannelAccount> MembersAdded { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }
        public string ValueType { get; set; }
        public string Label { get; set; }
    }

    public class ChannelAccount
    {
        public ChannelAccount() { }

        public ChannelAccount(string id = null, string name = null)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class TeamsChannelAccount : ChannelAccount
    {
        public string Email { get; set; }
    }

    public class ConversationAccount
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool? IsGroup { get; set; }
        /// <summary>
        /// This stub reads and writes this field as tenant, whereas the real schema calls it
        /// TenantId and sends it as tenantId, so a tenant id the channel posts is not picked up
        /// here.
        /// </summary>
        public string Tenant { get; set; }
    }

    /// <summary>camelCase names, nulls left out, as on the Bot Framework wire.</summary>
    internal static class Wire
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
        };
    }
}
