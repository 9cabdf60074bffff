/*
 * Loads and saves add-on settings as an XML file beside the calling assembly, through
 * SerializeService; failed loads are logged and return null.
 */
using System;
using System.IO;
using System.Reflection;
using Nortatra.Pilot.NotificationEx.Common.Services;
using Nortatra.Pilot.NotificationEx.Telegram.Addon.Models;
using NLog;

namespace Nortatra.Pilot.NotificationEx.Telegram.Addon.Providers
{
	public class AddonSettingsProvider : IAddonSettingsProvider
	{
		private Logger _logger = LogManager.GetCurrentClassLogger();
		public string SettingsFilePath { get; } =
			Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location), "Nortatra.Pilot.NotificationEx.Telegram.Addon.Settings.xml");

		public AddonSettings GetSettings()
		{
			try
			{
				_logger.Info("Settings file path [" + SettingsFilePath + "]");

				return SerializeService.DeSerializeFromFile<AddonSettings>(SettingsFilePath);
			}
			catch (Exception ex)
			{
				_logger.Error(ex);
				// Any failure, such as a missing or malformed file, ends here; null means no
				// settings, and Notify then sends nothing.
				return null;
			}
		}

		public void SaveSettings(AddonSettings addonSettings)
		{
			try
			{
				SerializeService.SerializeToFile(addonSettings, SettingsFilePath);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
	}
}
