/*
 * EF Core context of the bot's subscribers that configures SQLite itself in OnConfiguring, from
 * ConnectionStrings:SqliteConnection in the injected configuration, so it needs no
 * DbContextOptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Nortatra.Pilot.Telegram.Bot.Models
{
    public class SubscribersContext : DbContext
    {
        private IConfiguration _configuration;

        public SubscribersContext(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public DbSet<Subscriber> Subscribers { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The connection string is read each time a context instance is configured.
            optionsBuilder.UseSqlite(_configuration["ConnectionStrings:SqliteConnection"]);
        }
    }
}
