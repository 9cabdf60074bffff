/*
 * One subscribed chat: the Telegram chat id is its key, and the phone taken from the shared
 * contact is what notifications are matched against.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nortatra.Loodsman.Telegram.Bot.EntityFramework
{
    /// <summary>
    /// Пользователь, поделившийся своим контактом
    /// </summary>
    public class Subscriber
    {
        /// <summary>
        /// The key is set by the bot from the chat id and is never generated by the database.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long ChatId { get; set; }

        [Required]
        public string Phone { get; set; }

        public string Name { get; set; }
    }
}
