/*
 * Contract for loading and saving AddonSettings; the shown implementation returns null when
 * loading fails.
 */
using Nortatra.Pilot.NotificationEx.Teams.Addon.Models;

namespace Nortatra.Pilot.NotificationEx.Teams.Addon.Providers
{
	public interface IAddonSettingsProvider
	{
		AddonSettings GetSettings();

		void SaveSettings(AddonSettings addonSettings);

	}

}
