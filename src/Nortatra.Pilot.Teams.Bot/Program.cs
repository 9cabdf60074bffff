/*
 * Starts the web host that serves the bot. NLog is configured from nlog.config first, so failures
 * during start-up are logged. The host is then built, the SQLite schema is created if it is
 * missing, and the host runs until shutdown. Logging goes only through NLog, at Information level
 * and above.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Web;
using Nortatra.Pilot.Teams.Bot.Models;
using System;

namespace Nortatra.Pilot.Teams.Bot
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var logger = NLog.Web.NLogBuilder.ConfigureNLog("nlog.config").GetCurrentClassLogger();
            try
            {
                logger.Debug("init main function");

                var host = CreateHostBuilder(args).Build();

                // Runs before Run so the Conversations table exists before the first request uses
                // it.
                CreateDbIfNotExists(host);

                host.Run();
            }
            catch (Exception exception)
            {
                //NLog: catch any exception and log it.
                logger.Error(exception, "Error in init");
                // Rethrows after logging so the process still exits with the failure.
                throw;
            }
            finally
            {
                // Ensure to flush and stop internal timers/threads before application-exit (Avoid segmentation fault on Linux)
                NLog.LogManager.Shutdown();
            }
        }

        private static void CreateDbIfNotExists(IHost host)
        {
            // ConversationsContext is registered as scoped, so it has to be resolved from a scope
            // rather than the root provider.
            using (var scope = host.Services.CreateScope())
            {
                var services = scope.ServiceProvider;
                try
                {
                    var context = services.GetRequiredService<ConversationsContext>();
                    // Creates the database and tables only when the database is absent; it does
                    // not apply migrations to an existing one.
                    context.Database.EnsureCreated();
                }
                catch (Exception ex)
                {
                    // A failure here is logged but not rethrown, so the host still starts.
                    var logger = services.GetRequiredService<ILogger<Program>>();
                    logger.LogError(ex, "An error occurred creating the DB.");
                }
            }
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration((hostingContext, config) =>
                {
                    // Environment variables are added after the JSON file, so they override its
                    // values, and a missing appsettings.json is allowed.
                    config.SetBasePath(hostingContext.HostingEnvironment.ContentRootPath)
                    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                    .AddEnvironmentVariables();
                })
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                })
                .ConfigureLogging(logging =>
                {
                    // Removes the default providers so that UseNLog is the only log output.
                    logging.ClearProviders();
                    logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Information);                    
                })
                .UseNLog();

    }
}
