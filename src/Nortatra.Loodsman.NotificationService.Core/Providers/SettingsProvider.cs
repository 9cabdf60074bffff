/*
 * Binds the generic settings persistence to ServiceSettings, using a fixed file in the
 * machine-wide common application data folder under the manufacturer and application subfolders
 * named by Constants.
 */
using Nortatra.Loodsman.NotificationService.Core.Models;
using System;
using System.IO;

namespace Nortatra.Loodsman.NotificationService.Core.Providers
{
    public class SettingsProvider : SettingsProviderBase<ServiceSettings>, ISettingsProvider<ServiceSettings>
    {

        private static string _filePath =
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        Constants.MANUFACTURE_FOLDER,
                        Constants.APP_FOLDER,
                        Constants.SETTINGS_FILENAME);

        public SettingsProvider() :base(_filePath)
        {
        }
    }
}
