/*
 * Logging contract with one text channel and one exception channel.
 */
using System;

namespace Nortatra.Loodsman.NotificationService.Common
{
    public interface INotificationServiceLogger
    {
        void Info(string text);
        void Error(Exception exception);
    }
}
