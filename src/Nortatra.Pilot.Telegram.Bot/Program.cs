using System;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nortatra.Pilot.Telegram.Bot.Models;

namespace Nortatra.Pilot.Telegram.Bot
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHost(args).Run();
        }

        /// <summary>
        /// Builds the host, creates the database if missing and starts the bot's receiving.
        /// </summary>
        public static IHost CreateHost(string[] args)
        {
            var host = Host.CreateDefaultBuilder(args)
                // appsettings.json is read beside the assembly, where the configuration console writes it.
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                    webBuilder.ConfigureKestrel((context, options) => options.ListenAnyIP(context.Configuration.GetValue<int>("Telegram:ListenPort")));
                })
                .Build();

            using (var scope = host.Services.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<SubscribersContext>().Database.EnsureCreated();
            }
            host.Services.GetRequiredService<PilotBot>();

            return host;
        }
    }
}
