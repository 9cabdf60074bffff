/*
 * Contract for a named add-on that accepts a NotificationMessage through Notify.
 */
using Nortatra.Loodsman.NotificationService.Common.Models;

namespace Nortatra.Loodsman.NotificationService.Common
{
    public interface INotificationAddon
    {
        string Name { get; }
        void Notify(NotificationMessage notificationMessage);
    }
}
