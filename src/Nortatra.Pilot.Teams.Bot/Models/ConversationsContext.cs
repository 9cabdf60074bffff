/*
 * Provides an Entity Framework context over a SQLite table of Conversation rows keyed by user
 * email. It takes configuration and a logger instead of options. The connection string is
 * therefore read in OnConfiguring each time a context instance is configured.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Nortatra.Pilot.Teams.Bot.Models
{
    public class ConversationsContext : DbContext
    {
        public ConversationsContext(IConfiguration configuration, ILogger<ConversationsContext> logger)
        {
            _configuration = configuration;            
            _logger = logger;
        }        

        public DbSet<Conversation> Conversations { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            var conn = _configuration["ConnectionStrings:SqliteConnection"];

            _logger.LogInformation($"Connection string [{conn}]");            

            // Migrations are looked up in this same assembly.
            optionsBuilder.UseSqlite(conn, options => 
            {   
                options.MigrationsAssembly(System.Reflection.Assembly.GetExecutingAssembly().FullName);
            });

            base.OnConfiguring(optionsBuilder);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // "main" is the name SQLite gives the primary database, so the table lands in the file
            // named by the connection string.
            modelBuilder.Entity<Conversation>().ToTable("Conversations", "main");

            modelBuilder.Entity<Conversation>(entity =>
            {
                // Repeats the [Key] attribute on UserEmail, which is why FindById looks up by
                // email.
                entity.HasKey(e => e.UserEmail);                
            });

            base.OnModelCreating(modelBuilder);
        }

        private IConfiguration _configuration;

        private ILogger<ConversationsContext> _logger;
    }
}
