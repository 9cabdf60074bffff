/*
 * Entry point that builds a web host from Startup, listening on the port given in the bot
 * settings. Before running the host, Prepare creates the SQLite database and resolves the bot.
 */
using System;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nortatra.Loodsman.Telegram.Bot.Common.Utils;
using Nortatra.Loodsman.Telegram.Bot.EntityFramework;

namespace Nortatra.Loodsman.Telegram.Bot
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var host = CreateHostBuilder(args).Build();
            // Prepare needs the built service provider and has to finish before Run, so that the
            // database exists before any request or update arrives.
            Prepare(host);
            host.Run();
        }

        /// <summary>
        /// Creates the database if missing and starts the bot, which then receives updates for the host's life.
        /// </summary>
        public static void Prepare(IHost host)
        {
            using (var scope = host.Services.CreateScope())
            {
                // EnsureCreated creates the database and schema only when the database is missing
                // and leaves an existing one as it is.
                scope.ServiceProvider.GetRequiredService<DataBaseModel>().Database.EnsureCreated();
            }
            // The result is discarded: resolving the singleton runs LoodsmanBot's constructor,
            // which starts polling before the first request.
            host.Services.GetRequiredService<ILoodsmanBot>();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            var botSettings = SettingsUtils.GetSettings();
            return Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                    // "*" binds every network address on the configured port.
                    webBuilder.UseUrls($"http://*:{botSettings.ListenPort}");
                });
        }
    }
}
