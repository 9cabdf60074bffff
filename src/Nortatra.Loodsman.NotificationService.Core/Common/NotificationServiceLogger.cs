/*
 * Puts an NLog logger behind the notification service logger interface and exports it through MEF.
 * Each construction replaces the process-wide NLog configuration with one file target under the
 * common application data folder. The Error and Info calls pass straight through to that logger.
 */
using NLog;
using System;
using NLog.Config;
using System.IO;
using NLog.Targets;
using System.ComponentModel.Composition;

namespace Nortatra.Loodsman.NotificationService.Core.Common
{
    [Export(typeof(Nortatra.Loodsman.NotificationService.Common.INotificationServiceLogger))]
    class NotificationServiceLogger : Nortatra.Loodsman.NotificationService.Common.INotificationServiceLogger
    {
        private readonly Logger _logger;
        
        public NotificationServiceLogger()
        {
            _logger = LogManager.GetCurrentClassLogger();
            // LogManager.Configuration is global, so every new instance resets the configuration
            // for all NLog loggers in the process, not just this one.
            LogManager.Configuration = GetLogConfiguration();            
        }

        private LoggingConfiguration GetLogConfiguration()
        {
            var config = new LoggingConfiguration();

            // All instances write to one shared file,
            // ProgramData\Nortatra\Loodsman.NotificationService\Log.log.
            var logfile = new FileTarget("logfile")
            {
                FileName = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        Constants.MANUFACTURE_FOLDER,
                        Constants.APP_FOLDER,
                        "Log.log")
            };

            // The rule covers Debug through Fatal, so Trace messages are not written to the file.
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, logfile);

            return config;
        }

        public void Error(Exception exception)
        {
            _logger.Error(exception);
        }

        public void Info(string text)
        {
            _logger.Info(text);
        }
    }
}
