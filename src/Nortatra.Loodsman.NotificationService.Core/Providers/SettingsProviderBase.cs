/*
 * Loads and saves one settings object of type T at a path fixed at construction, and leaves the
 * file format to SerializeUtil.
 */
using Nortatra.Loodsman.NotificationService.Common.Utils;
using System.IO;

namespace Nortatra.Loodsman.NotificationService.Core.Providers
{
    public abstract class SettingsProviderBase<T> : ISettingsProvider<T> where T : class, new()
    {
        private string _settingFilePath;

        public SettingsProviderBase(string settingFilePath)
        {
            _settingFilePath = settingFilePath;
        }

        public T GetSettings()
        {
            if (!File.Exists(_settingFilePath))
            {
                // When no file exists yet, this returns default-constructed settings, so a first
                // run works before anything has been saved.
                return new T();
            }
            return SerializeUtil.DeSerializeFromFile<T>(_settingFilePath);
        }

        public void SaveSettings(T settings)
        {
            var dirpath = Path.GetDirectoryName(_settingFilePath);
            // CreateDirectory builds every missing level of the path, so the first save on a fresh
            // machine can write its file.
            if (!Directory.Exists(dirpath))
            {
                Directory.CreateDirectory(dirpath);
            }

            SerializeUtil.SerializeToFile(settings, _settingFilePath);
        }
    }
}
