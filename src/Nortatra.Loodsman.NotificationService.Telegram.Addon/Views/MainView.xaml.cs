/*
 * Code-behind for the settings view. InitializeComponent loads its markup, and the data comes from
 * the DataContext that SettingsFeature sets.
 */
using System.Windows.Controls;

namespace Nortatra.Loodsman.NotificationService.Telegram.Addon.Views
{
    public partial class MainView : UserControl
    {
        public MainView()
        {
            InitializeComponent();
        }
    }
}
