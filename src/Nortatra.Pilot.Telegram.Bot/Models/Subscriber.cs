/*
 * Stored chat of the Pilot bot, keyed by the Telegram chat id that the bot supplies, with the
 * contact's phone and name.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nortatra.Pilot.Telegram.Bot.Models
{
    public class Subscriber
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long ChatId { get; set; }

        [Required]
        public string Phone { get; set; }

        public string Name { get; set; }
    }
}
