namespace Nortatra.Loodsman.NotificationService.Administrator.Common
{
    /// <summary>
    /// A settings page of an add-on: its title, the editor control shown for it, and the call that
    /// saves what was edited.
    /// </summary>
    public interface ISettingsFeature
    {
        string Title { get; }

        System.Windows.FrameworkElement Editor { get; }

        void SaveSettings();
    }
}
