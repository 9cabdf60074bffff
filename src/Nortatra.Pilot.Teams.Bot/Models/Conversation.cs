/*
 * Holds one stored row per user email with everything needed to message that user later without an
 * incoming turn: the chat id, the bot and user accounts, and the service URL.
 */
using System.ComponentModel.DataAnnotations;

namespace Nortatra.Pilot.Teams.Bot.Models
{
    public class Conversation
    {
        [Key]
        public string UserEmail { get; set; }

        [Required]
        public string ConversationId { get; set; }

        [Required]
        public string BotId { get; set; }

        [Required]
        public string BotName { get; set; }

        [Required]
        public string UserId { get; set; }

        [Required]
        public string UserName { get; set; }

        [Required]
        public string ServiceUrl { get; set; }
    }
}
