/*
 * Listens on a local private MSMQ queue named in the settings. Each asynchronous peek is followed
 * by receiving that same message by id and decoding its body as UTF-16 text. The text is parsed,
 * and when its database matches the configured DbName, each recipient is resolved and a formatted
 * text is sent to every plugin. Init runs once from the constructor. After that, each
 * PeekCompleted handler arms the next peek, so the loop keeps running across errors. Failures are
 * logged rather than thrown.
 */
using System;
using System.Messaging;
using System.Text;
using Nortatra.Loodsman.NotificationService.Core.Common;
using Nortatra.Loodsman.NotificationService.Core.Exceptions;
using Nortatra.Loodsman.NotificationService.Core.Plugin;
using Nortatra.Loodsman.NotificationService.Core.Providers;
using Nortatra.Loodsman.NotificationService.Common.Models;
using Nortatra.Loodsman.NotificationService.Core.Models;
using Nortatra.Loodsman.NotificationService.Core.Utils;
using Nortatra.Loodsman.NotificationService.Core.Services;

namespace Nortatra.Loodsman.NotificationService.Core.Dispatchers
{
    public class MessageQueueDispatcher
    {
        private MessageQueue _queue;
        private ISettingsProvider<ServiceSettings> _settingsProvider;
        private ILoodsmanService _loodsmanService;
        private IPluginContainer _pluginContainer;
        private Nortatra.Loodsman.NotificationService.Common.INotificationServiceLogger _logger;

        public MessageQueueDispatcher(ISettingsProvider<ServiceSettings> settingsProvider, ILoodsmanService loodsmanService, IPluginContainer pluginContainer)
        {
            _settingsProvider = settingsProvider;
            _loodsmanService = loodsmanService;
            _pluginContainer = pluginContainer;

            _logger = new NotificationServiceLogger();

            Init();
        }

        /// <summary>
        /// A missing queue name throws NoQueueSpecifiedException, which the catch below logs, so
        /// the constructor returns without subscribing and _queue stays null.
        /// </summary>
        private void Init()
        {
            try
            {
                var settings = _settingsProvider.GetSettings();

                if (string.IsNullOrEmpty(settings.QueueName))
                {
                    throw new NoQueueSpecifiedException();
                }

                _logger.Info("Subscribe to the queue with name : " + settings.QueueName);

                // The ".\Private$\" prefix addresses a private queue on the local machine.
                _queue = new MessageQueue(@".\Private$\" + settings.QueueName);
                _queue.Formatter = new XmlMessageFormatter(new[] { typeof(string) });

                // The handler is attached before BeginPeek so the first completion is not missed.
                _queue.PeekCompleted += _queue_PeekCompleted;
                _queue.BeginPeek();
            }
            catch(Exception ex)
            {
                _logger.Error(ex);
            }           
        }

        void _queue_PeekCompleted(object sender, PeekCompletedEventArgs e)
        {
            try
            {
                // EndPeek returns the message without removing it. ReceiveById then removes
                // exactly that message; if it is already gone, the exception is logged and peeking
                // resumes.
                var message = _queue.EndPeek(e.AsyncResult);

                _logger.Info("Receive message " + message.Id);

                var receivedMessage = _queue.ReceiveById(message.Id);

                using (var s = receivedMessage.BodyStream)
                {
                    // The whole stream is read into one buffer. Encoding.Unicode is UTF-16LE, so a
                    // 10-byte body gives 5 characters.
                    s.Position = 0;
                    Byte[] bytes = new Byte[s.Length];
                    s.Read(bytes, 0, bytes.Length);

                    var body = Encoding.Unicode.GetString(bytes);

                    _logger.Info("Parse message...");
                    var messageBodyInfo = QueueMessageBodyParser.Parse(body);

                    _logger.Info("Message database: " + messageBodyInfo.DataBase);

                    var settings = _settingsProvider.GetSettings();

                    if(settings == null)
                    {
                        _logger.Info("Settings is null");
                        return;
                    }

                    // The comparison ignores case, so "DB1" matches "db1". A message for another
                    // database has already been received, so it leaves the queue without any
                    // notification.
                    if(!string.Equals(settings.DbName, messageBodyInfo.DataBase, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.Info("Wrong db name [" + messageBodyInfo.DataBase + "]");
                        return;
                    }

                    foreach (var recipient in messageBodyInfo.Recipients)
                    {
                        _logger.Info("Get user info for [" + recipient + "]");
                        var userInfo = _loodsmanService.GetUserInfo(recipient);

                        // An unknown recipient is skipped, and the remaining recipients are still
                        // notified.
                        if(userInfo == null)
                        {
                            _logger.Info("User info for [" + recipient + "] not found");
                            continue;
                        }

                        _logger.Info($"User [{userInfo.Name}] [{userInfo.IntId}]");

                        _logger.Info("Notify user");
                        Notify(messageBodyInfo, userInfo);
                    }                    
                }              
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                // The finally block re-arms the peek after a normal end, an early return or an
                // exception; without it, listening would stop after one message.
                _queue.BeginPeek();
            }           
        }

        /// <summary>
        /// Each plugin gets its own try block, so one failing plugin does not stop the rest.
        /// Reading Value creates a lazy plugin on first use, and a null entry or null Value is
        /// skipped.
        /// </summary>
        private void Notify(MessageBodyInfo messageBodyInfo, LoodsmanUserInfo userInfo)
        {
            foreach (var plugin in _pluginContainer.Plugins)
            {
                try
                {                
                    StringBuilder sb = new StringBuilder();

                    BuildMessageText(messageBodyInfo, new[] { "Подробно", "Тема", "Срок", "Исполнитель", "Инициатор", "Текст", "Плановое начало", "Плановое завершение", "Плановая длительность" }, sb);

                    var notificationMessage = new NotificationMessage { Text = sb.ToString(), User = userInfo };
                    plugin?.Value?.Notify(notificationMessage);
                }
                catch(Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }
        
        /// <summary>
        /// Writes the subject line first, then one "name: value" line for each listed attribute
        /// found in TaskAttributes, in array order. For example, subject "S" with only Тема = "A"
        /// present gives "S", then "Тема: A".
        /// </summary>
        private void BuildMessageText(MessageBodyInfo messageBodyInfo, string[] attributes, StringBuilder sb)
        {
            sb.AppendLine(messageBodyInfo.Subject);
            foreach(var attribute in attributes)
            {
                if (messageBodyInfo.TaskAttributes.TryGetValue(attribute, out var val))
                {
                    sb.AppendLine(attribute + ": " + val);
                }
            }
        }
        
    }
}
