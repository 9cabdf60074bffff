namespace Nortatra.Pilot.NotificationEx.Common
{
    /// <summary>
    /// A delivery channel that the activity loads through MEF from its Plugins folders.
    /// </summary>
    public interface INotificationExAddon
    {
        string Name { get; }
        void Notify(NotificationMessage notificationMessage);
    }
}
