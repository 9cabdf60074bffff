/*
 * Registers the services the bot and controllers depend on and sets up the HTTP pipeline. The
 * adapter is one shared instance. The bot and the repositories are created on each resolution and
 * share the request-scoped ConversationsContext, so one request's repository writes go through one
 * context. Controllers are routed by their attributes to api/messages, api/notify and api/test.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Bot.Builder;
using Microsoft.Bot.Builder.Integration.AspNet.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nortatra.Pilot.Teams.Bot.Models;
using Nortatra.Pilot.Teams.Bot.Repositories;

namespace Nortatra.Pilot.Teams.Bot
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        //// This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers().AddNewtonsoftJson();

            services.AddEntityFrameworkSqlite().AddDbContext<ConversationsContext>();

            services.AddSingleton<IBotFrameworkHttpAdapter, AdapterWithErrorHandler>();

            // Transient, so a new PilotBot is built for each request and keeps nothing between
            // turns; registrations live only in the database.
            services.AddTransient<IBot, PilotBot>();

            services.AddTransient(typeof(IRepository<>), typeof(RepositoryBase<>));
            services.AddTransient<IBotRepository, BotRepository>();
        }

        //// This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Default and static files are handled before routing, so a file under the web root
            // answers a matching path without reaching a controller.
            app.UseDefaultFiles();
            app.UseStaticFiles();
            app.UseWebSockets();
            app.UseRouting();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
        }
    }
}
