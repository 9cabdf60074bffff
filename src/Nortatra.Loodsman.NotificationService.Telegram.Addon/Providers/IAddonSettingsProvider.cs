/*
 * Contract for loading and saving AddonSettings, used by both the notification add-on and the
 * settings view model.
 */
using Nortatra.Loodsman.NotificationService.Telegram.Addon.Models;

namespace Nortatra.Loodsman.NotificationService.Telegram.Addon.Providers
{
    public interface IAddonSettingsProvider
    {
        AddonSettings GetSettings();

        void SaveSettings(AddonSettings addonSettings);
    }
}
