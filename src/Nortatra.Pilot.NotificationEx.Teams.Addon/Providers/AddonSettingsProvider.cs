/*
 * Loads and saves the addon settings through SerializeService, using one file in the directory of
 * the assembly that GetCallingAssembly returns when the provider is created.
 */
using System;
using System.IO;
using System.Reflection;
using NLog;
using Nortatra.Pilot.NotificationEx.Common.Services;
using Nortatra.Pilot.NotificationEx.Teams.Addon.Models;

namespace Nortatra.Pilot.NotificationEx.Teams.Addon.Providers
{
	public class AddonSettingsProvider : IAddonSettingsProvider
	{
		public string SettingsFilePath { get; } = Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location),
			"Nortatra.Pilot.NotificationEx.Teams.Addon.Settings.xml");
		private Logger _logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Any read or parse failure is logged and becomes null, which Notify treats as a reason to
		/// send nothing.
		/// </summary>
		public AddonSettings GetSettings()
		{
			try
			{
				_logger.Info("Settings file path ["+ SettingsFilePath+"]");
				return SerializeService.DeSerializeFromFile<AddonSettings>(SettingsFilePath);
			}
			catch (Exception e)
			{
				_logger.Error(e);
				return null;
			}
		}

		/// <summary>
		/// Unlike GetSettings, a failure here is passed on to the caller.
		/// </summary>
		public void SaveSettings(AddonSettings addonSettings)
		{
			try
			{
				SerializeService.SerializeToFile(addonSettings, SettingsFilePath);
			}
			catch (Exception e)
			{
				throw e;
			}
		}
	}

}
