/*
 * Server activity that, when an automation event runs it, sends a formatted notification about
 * each affected object to a set of people through add-ons. The constructor sets up file logging
 * and loads add-on exports from *.Addon.dll files in the subfolders of Plugins. RunAsync checks
 * the license and the required parameters first. Then, for each object, it builds a resolver
 * context from that object's change, resolves the subscriber and ignore-list paths to person IDs
 * and formats the message. It hands one message per remaining recipient to every add-on. Each
 * return path gives back an already completed task.
 */
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.DataModifier;
using Welletec.Pilot.ServerExtensions.SDK;
using NLog;
using Nortatra.Pilot.NotificationEx.Activity.Common;
using Nortatra.Pilot.NotificationEx.Activity.Core;
using Nortatra.Pilot.NotificationEx.Activity.Extentions;
using Nortatra.Pilot.NotificationEx.Activity.Providers;
using Nortatra.Pilot.NotificationEx.Activity.Utils;
using Nortatra.Pilot.NotificationEx.Common;
using Nortatra.Pilot.NotificationEx.Protection;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.IO;
using NLog.Targets;
using NLog.Layouts;


namespace Nortatra.Pilot.NotificationEx.Activity
{
    /// <summary>
    /// The Export attribute lets a MEF host discover this class as an IServerActivity.
    /// </summary>
    [Export(typeof(IServerActivity))]
    public class SendNotificationsEx : IServerActivity
    {
        public string Name => "SendNotificationsEx";

        /// <summary>
        /// Built by InitContainer. It must exist before the constructor reads the add-on exports
        /// from it.
        /// </summary>
        private CompositionContainer _container;
        
        /// <summary>
        /// Lazy exports: an add-on instance is created when Value is first read, which happens
        /// inside the Notify loop.
        /// </summary>
        private IEnumerable<Lazy<INotificationExAddon>> _plugins;

        private Logger _logger;

        public SendNotificationsEx()
        {
            _logger = LogManager.GetCurrentClassLogger();

            // Assigning LogManager.Configuration replaces the global NLog setup, so every logger,
            // including _logger obtained just above, then writes to the file target.
            LogManager.Configuration = GetLogConfiguration();

            _logger.Info("Init " + Name);

            // Must run before GetExports. If there is no Plugins folder, Directory.GetDirectories
            // throws and construction fails.
            InitContainer();
            _plugins = _container.GetExports<INotificationExAddon>();
        }

        private NLog.Config.LoggingConfiguration GetLogConfiguration()
        {
            var config = new NLog.Config.LoggingConfiguration();

            // Log.log is placed in the directory of the calling assembly's file.
            var logfile = new FileTarget("logfile")
            {
                FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location), "Log.log"),
            };

            // Levels Debug through Fatal go to the file, and Trace is dropped.
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, logfile);

            return config;

        }

        /// <summary>
        /// The steps run in a fixed order: license check, parameter check, then object handling. If
        /// either check fails, nobody is notified.
        /// </summary>
        public Task RunAsync(IModifierBase modifier, IModifierBackend backend, IServerActivityContext serverActivityContext, IAutomationEventContext automationEventContext)
        {
            var api = ProtectionVerification.Verify();
            if (!api)
            {
                _logger.Error("License check error");
                return Task.CompletedTask;
            }

            if (!CheckParams(serverActivityContext))
            {
                return Task.CompletedTask;
            }

            try
            {
                var eventSource = automationEventContext.Source;
                // Both parameters are JSON arrays of path strings, and each path is resolved to
                // person IDs separately for every object.
                var targetPath = serverActivityContext.GetStringCollection(Consts.SUBSCRIBERS_PARAM);
                var ignoreList = serverActivityContext.GetStringCollection(Consts.IGNORELIST_PARAM);
                // If the message parameter isn't a string, GetValue records an error and
                // messageFormat is null.
                var messageFormat = serverActivityContext.GetValue<string>(Consts.MESSAGE_PARAM);

                // Depending on the activity's Target and relation filter, these are either the
                // event source alone or objects related to it.
                IEnumerable<INObject> objectsToHandle = ActivityUtils.GetObjectsToExecute(automationEventContext, backend, serverActivityContext);

                foreach (var currentObj in objectsToHandle)
                {
                    try
                    {
                        // The old state comes from the first change whose New.Id matches this
                        // object, or is null when no change matches. It is passed with currentObj
                        // to DChange.NChange, and the result and the initiating person form the
                        // context that paths are resolved against.
                        var activityData = new ResolverContext(DChange.NChange(automationEventContext.Changes.FirstOrDefault(x => x.New?.Id == currentObj.Id)?.Old, currentObj), automationEventContext.InitiatingPerson);
                        // These queries are deferred. The paths are resolved again each time the
                        // sequence is enumerated, which happens inside the Any checks below.
                        var subscriberIds = targetPath.SelectMany(x => PathResolver.Resolve<int>(x, activityData, backend));
                        var ignoreListIds = ignoreList.SelectMany(x => PathResolver.Resolve<int>(x, activityData, backend));
                        // Formatted once per object, so every recipient and add-on gets the same
                        // text.
                        var msgFinal = ProcessMessage(activityData, messageFormat, backend);

                        var allUsers = backend.GetPeople();

                        // A person counts as a subscriber when their key equals any resolved ID.
                        // Each person is checked once, so duplicate IDs don't duplicate people.
                        var subscribers = allUsers.Where(x => subscriberIds.Any(s => s == x.Key)).Select(x => x.Value);
                        var ignorers = allUsers.Where(x => ignoreListIds.Any(s => s == x.Key)).Select(x => x.Value);

                        // Except removes ignored people and also drops duplicates. For example,
                        // subscriber IDs {5, 7} with ignore IDs {7} leave only person 5.
                        var to = subscribers.Except(ignorers);

                        // The type supplies both TypeTitle and the input GetTitle needs to build
                        // the object's title.
                        var type = backend.GetType(currentObj.TypeId);


                        // Each add-on gets one message per recipient, and `to` is enumerated again for
                        // each add-on. An exception from one Notify is logged, and the other recipients
                        // and add-ons are still notified.
                        foreach (var plugin in _plugins)
                        {
                            foreach (var subscriber in to)
                            {
                                // New info objects are built for each recipient, so every Notify
                                // call gets its own instances.
                                var pilotObjectInfo = new PilotObjectInfo
                                {
                                    ObjectTitle = currentObj.GetTitle(type),
                                    TypeTitle = type.Title
                                };

                                var userInfo = new UserInfo
                                {
                                    Name = subscriber.DisplayName,
                                    Email = subscriber.Email,
                                    Phone = subscriber.Phone,
                                    Comment = subscriber.Comment
                                };

                                try
                                {
                                    plugin.Value.Notify(new NotificationMessage
                                    {
                                        PilotObject = pilotObjectInfo,
                                        User = userInfo,
                                        Text = msgFinal
                                    });
                                }
                                catch (Exception error)
                                {
                                    _logger.Error(error);
                                }
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        // A failure for one object is logged, and the next object is still handled.
                        _logger.Error(error);
                    }
                }
            }
            catch(Exception error)
            {
                _logger.Error(error);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds one catalog from each immediate subfolder of Plugins next to the calling
        /// assembly, taking only files that match *.Addon.dll. Files lying directly in Plugins are
        /// not scanned.
        /// </summary>
        private void InitContainer()
        {
            var assemblyLocation = Assembly.GetCallingAssembly().Location;

            var dirCatalog = new AggregateCatalog();

            string[] dirs = Directory.GetDirectories(Path.Combine(Path.GetDirectoryName(assemblyLocation), "Plugins"));
            foreach(string d in dirs)
            {
                var dc = new DirectoryCatalog(d, "*.Addon.dll");
                dirCatalog.Catalogs.Add(dc);
            }

            _container = new CompositionContainer(dirCatalog);
            // An empty batch is composed, so the container's parts come only from the directory
            // catalogs.
            var batch = new CompositionBatch();
            _container.Compose(batch);
        }

        /// <summary>
        /// Получить адаптированный текст сообщения
        /// </summary>
        /// <param name="resolverContext"></param>
        /// <param name="format"></param>
        /// <param name="backend"></param>
        /// <returns></returns>
        private string ProcessMessage(ResolverContext resolverContext, string format, IModifierBackend backend)
        {
            // Every keyword the formatter finds in format is looked up as a path against
            // resolverContext. A path with no result yields null for that keyword.
            var provider = new NotificationKeywordProvider(backend);

            var numerator = new NumeratorFormatter<ResolverContext>(provider);

            return numerator.Format(resolverContext, format);
        }

        
        /// <summary>
        /// Убедиться в наличии всех необходимых параметров
        /// </summary>
        /// <param name="serverActivityContext"></param>
        /// <returns></returns>
        private bool CheckParams(IServerActivityContext serverActivityContext)
        {
            // Checks, in this order, that the subscribers, message, source types, target and
            // ignore-list keys exist. The first missing key is logged and false is returned. Only
            // presence is checked, not the values.
            try
            {
                if (!serverActivityContext.Params.TryGetValue(Consts.SUBSCRIBERS_PARAM, out var subscribers))
                    throw new InvalidOperationException($"{Consts.SUBSCRIBERS_PARAM} parameter is not defined in " + Name + " activity");

                if (!serverActivityContext.Params.TryGetValue(Consts.MESSAGE_PARAM, out var message))
                    throw new InvalidOperationException($"{Consts.MESSAGE_PARAM} parameter is not defined in " + Name + " activity");

                if (!serverActivityContext.Params.TryGetValue(Consts.SOURCETYPES_PARAM, out var sourceTypes))
                    throw new InvalidOperationException($"{Consts.SOURCETYPES_PARAM} parameter is not defined in " + Name + " activity");

                if (!serverActivityContext.Params.TryGetValue(Consts.TARGET_PARAM, out var target))
                    throw new InvalidOperationException($"{Consts.TARGET_PARAM} parameter is not defined in " + Name + " activity");

                if (!serverActivityContext.Params.TryGetValue(Consts.IGNORELIST_PARAM, out var ignoreList))
                    throw new InvalidOperationException($"{Consts.IGNORELIST_PARAM} parameter is not defined in " + Name + " activity");

            }
            catch(Exception error)
            {
                _logger.Error(error);
                return false;
            }

            return true;
        }

        
    }
}
