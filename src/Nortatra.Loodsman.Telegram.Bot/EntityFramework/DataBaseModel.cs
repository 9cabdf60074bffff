/*
 * EF Core context of the Telegram bot's subscribers; Startup registers it with AddDbContext and
 * supplies the SQLite options it receives here.
 */
using Microsoft.EntityFrameworkCore;

namespace Nortatra.Loodsman.Telegram.Bot.EntityFramework
{
    /// <summary>
    /// База подписчиков бота
    /// </summary>
    public class DataBaseModel : DbContext
    {
        public DataBaseModel(DbContextOptions<DataBaseModel> options) : base(options)
        { }

        public DbSet<Subscriber> Subscribers { get; set; }
    }
}
