/*
 * Exposes the add-on's settings editor to the host through MEF as an ISettingsFeature.
 * Construction builds the view and binds it to a view model backed by the file-based settings
 * provider. SaveSettings forwards to that same view model, so the host persists whatever was
 * edited.
 */
using System.ComponentModel.Composition;
using Nortatra.Loodsman.NotificationService.Administrator.Common;
using Nortatra.Loodsman.NotificationService.Telegram.Addon.Views;
using Nortatra.Loodsman.NotificationService.Telegram.Addon.ViewModels;
using Nortatra.Loodsman.NotificationService.Telegram.Addon.Providers;

namespace Nortatra.Loodsman.NotificationService.Telegram.Addon
{
    [Export(typeof(ISettingsFeature))]
    public class SettingsFeature : ISettingsFeature
    {
        private System.Windows.FrameworkElement _editor;
        private MainViewModel _mainVm;

        public SettingsFeature()
        {
            var view = new MainView();
            // The view model loads the stored settings in its constructor, so the editor opens
            // with saved values.
            _mainVm = new MainViewModel(new AddonSettingsProvider());
            view.DataContext = _mainVm;
            _editor = view;
        }

        public string Title
        {
            get { return "Telegram"; }
        }

        public System.Windows.FrameworkElement Editor
        {
            get { return _editor; }
        }

        public void SaveSettings()
        {
            _mainVm.SaveSettings();
        }
    }
}
