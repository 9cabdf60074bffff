/*
 * Sets up the web host with controllers mapped by their route attributes, the subscribers database
 * context, a repository for any entity type and one shared PilotBot.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Nortatra.Pilot.Telegram.Bot.Models;
using Nortatra.Pilot.Telegram.Bot.Repositories;

namespace Nortatra.Pilot.Telegram.Bot
{
    public class Startup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers();
            services.AddDbContext<SubscribersContext>();
            // Transient, so each resolution builds a new repository, while the context it wraps
            // keeps the lifetime AddDbContext gives it.
            services.AddTransient(typeof(IRepository<>), typeof(RepositoryBase<>));
            services.AddSingleton<PilotBot>();
        }

        public void Configure(IApplicationBuilder app)
        {
            app.UseRouting();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
