/*
 * Contract for reading and storing add-on settings; AddonSettingsProvider implements it with an
 * XML file.
 */
using Nortatra.Pilot.NotificationEx.Telegram.Addon.Models;

namespace Nortatra.Pilot.NotificationEx.Telegram.Addon.Providers
{
	public interface IAddonSettingsProvider
	{
		AddonSettings GetSettings();
		void SaveSettings(AddonSettings addonSettings);
	}
}
