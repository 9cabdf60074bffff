/*
 * Reads and writes the add-on settings as one serialized file under the machine-wide common
 * application data folder. The folder is created on save if it is missing.
 */
using System;
using System.IO;
using Nortatra.Loodsman.NotificationService.Common.Utils;
using Nortatra.Loodsman.NotificationService.Telegram.Addon.Models;

namespace Nortatra.Loodsman.NotificationService.Telegram.Addon.Providers
{
    public class AddonSettingsProvider : IAddonSettingsProvider
    {
        const string MANUFACTURE_FOLDER = "Nortatra";
        const string APP_FOLDER = "Loodsman.NotificationService";
        const string PLUGIN_SETTINGS_FILENAME = "Nortatra.Loodsman.NotificationService.Telegram.Addon.Settings.xml";

        public AddonSettings GetSettings()
        {
            try
            {
                // Any failure, such as a missing or unreadable file, yields null. Both the add-on
                // and the view model treat null as nothing configured.
                return SerializeUtil.DeSerializeFromFile<AddonSettings>(SettingsFilePath);
            }
            catch
            {
                return null;
            }
        }

        public void SaveSettings(AddonSettings addonSettings) 
        {
            try
            {
                // The folder is created before serializing, so the first save on a machine does
                // not fail because the path does not exist.
                var directory = Path.GetDirectoryName(SettingsFilePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                SerializeUtil.SerializeToFile(addonSettings, SettingsFilePath);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Built once per instance: the common application data folder, then two fixed subfolders,
        /// then the fixed file name.
        /// </summary>
        public string SettingsFilePath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            MANUFACTURE_FOLDER,
            APP_FOLDER,
            PLUGIN_SETTINGS_FILENAME);
    }
}
