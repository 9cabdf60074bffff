/*
 * Configures the bot's web host: MVC controllers with views, the SQLite subscriber database from
 * the "Subscribers" connection string, a generic repository for each entity type, and the bot as a
 * singleton. The request pipeline only routes requests to attribute-routed controllers.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nortatra.Loodsman.Telegram.Bot.EntityFramework;
using Nortatra.Loodsman.Telegram.Bot.Repositories;

namespace Nortatra.Loodsman.Telegram.Bot
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // With views: TempData (kept in a cookie) holds the keys between the add-on's requests
            services.AddControllersWithViews();

            services.AddDbContext<DataBaseModel>(options => options.UseSqlite(Configuration.GetConnectionString("Subscribers")));
            // The open generic registration makes IRepository<Subscriber> resolve to a new
            // Repository<Subscriber> that uses the scope's DataBaseModel.
            services.AddTransient(typeof(IRepository<>), typeof(Repository<>));

            // As a singleton there is a single polling client per process; Program resolves it at
            // startup.
            services.AddSingleton<ILoodsmanBot, LoodsmanBot>();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            app.UseRouting();
            app.UseEndpoints(endpoints =>
            {
                // MapControllers maps attribute routes only; no conventional route is added.
                endpoints.MapControllers();
            });
        }
    }
}
