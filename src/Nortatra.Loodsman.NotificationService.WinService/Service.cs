/*
 * Runs the notification dispatcher as a Windows service. The constructor registers the event log
 * source and hooks up logging for unhandled exceptions. OnStart locks the licence, reads settings
 * and opens a COM-based Loodsman connection on the local host. It then builds the message queue
 * dispatcher from the settings provider, that connection and a plugin container. OnStop releases
 * the licence; start failures are logged and rethrown, while stop failures are only logged. The
 * debug-mode methods run the same start and stop outside the service control manager.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Windows.Threading;
using Nortatra.Loodsman.NotificationService.Core;
using Nortatra.Loodsman.NotificationService.Core.Dispatchers;
using Nortatra.Loodsman.NotificationService.Core.Plugin;
using Nortatra.Loodsman.NotificationService.Core.Providers;
using Nortatra.Loodsman.NotificationService.Core.Services;
using Nortatra.Loodsman.NotificationService.Protection;

namespace Nortatra.Loodsman.NotificationService.WinService
{
    public class Service : ServiceBase
    {
        private MessageQueueDispatcher _mqService;
        private ISettingsProvider<Core.Models.ServiceSettings> _settingsProvider;
        private IPluginContainer _pluginContainer;
        private ILoodsmanService _loodsmanService;
        private ILoodsmanDbInfoProvider _loodsmanDbInfoProvider;
        private System.ComponentModel.IContainer components;

        public Service()
        {
            this.ServiceName = "LoodsmanMessangers";
            this.CanStop = true;
            this.CanPauseAndContinue = true;
            this.AutoLog = false;

            ((System.ComponentModel.ISupportInitialize)(this.EventLog)).BeginInit();
            // The source is created under the Application log only when it is absent, since
            // creating a source that already exists throws.
            if (!EventLog.SourceExists(ServiceName))
            {
                EventLog.CreateEventSource(ServiceName, "Application");
            }
            ((System.ComponentModel.ISupportInitialize)(this.EventLog)).EndInit();

            this.EventLog.Source = this.ServiceName;
            this.EventLog.Log = "Application";

            AppDomain currentDomain = AppDomain.CurrentDomain;

            // Dispatcher.CurrentDispatcher creates a dispatcher for the constructing thread if it
            // has none, so the handler below only sees exceptions raised through that thread's
            // dispatcher.
            Dispatcher currentDispatcher = Dispatcher.CurrentDispatcher;
            currentDispatcher.UnhandledException += ApplicationUnhandledException;

            // This domain-wide handler only logs and cannot stop the process from ending after an
            // unhandled exception.
            currentDomain.UnhandledException += UnhandledExceptionHandler;

            InitializeComponent();
        }

        public void OnDebugMode_Start()
        {
            // OnStart never reads its arguments, so null is accepted here.
            OnStart(null);
        }

        public void OnDebugMode_Stop()
        {
            this.OnStop();
        }

        /// <summary>
        /// Any failure here is logged and rethrown, so the start fails rather than leaving a
        /// service that runs with no dispatcher.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            EventLog.WriteEntry($"Start {Constants.SERVICE_NAME}", EventLogEntryType.Information);
            Exception err;
            try
            {
                // The licence lock has to succeed before anything else is created, and its error,
                // which may be null, becomes the message and inner exception.
                if (!Licence.Lock(out err))
                {
                    throw new UnauthorizedAccessException(err?.Message, err);
                }

                _settingsProvider = new SettingsProvider();
                _pluginContainer = new PluginContainer();
                var settings = this._settingsProvider.GetSettings();

                // Connects on the local host to the database named in settings, passing the
                // UseServiceUser flag and the configured credentials.
                this._loodsmanService = new ComLoodsmanService("localhost", settings.DbName, settings.UseServiceUser, settings.UserName, settings.SecurePassword);

                // The dispatcher is built last so that it receives the settings provider, Loodsman
                // connection and plugin container created above.
                _mqService = new MessageQueueDispatcher(_settingsProvider, _loodsmanService, _pluginContainer);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry($"{ex.Message} {ex.StackTrace}", EventLogEntryType.Error);
                throw;
            }
        }

        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            EventLog.WriteEntry($"{e.Message} {e.StackTrace}", EventLogEntryType.Error);
        }

        private void ApplicationUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the dispatcher running after it is logged.
            e.Handled = true;
            EventLog.WriteEntry($"{e.Exception.Message} {e.Exception.StackTrace}", EventLogEntryType.Error);
        }

        protected override void OnStop()
        {
            // Unlock failures are logged but not rethrown, so the stop request still completes.
            try
            {
                Exception err;
                if (!Licence.UnLock(out err))
                {
                    throw new UnauthorizedAccessException(err?.Message, err);
                }
                // The stop entry is written only after the licence has been released.
                EventLog.WriteEntry($"Stop {Constants.SERVICE_NAME}", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry($"{ex.Message} {ex.StackTrace}", EventLogEntryType.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components is assigned in InitializeComponent, and the null check covers disposal
            // before that assignment has run.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
