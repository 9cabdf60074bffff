/*
 * Loads and stores bot settings as the "Telegram" section of appsettings.json beside the running
 * assembly, using Newtonsoft.Json. Saving rewrites the whole file but keeps its other sections.
 */
using Nortatra.Loodsman.Telegram.Bot.Common.Models;
using System;
using System.Reflection;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nortatra.Loodsman.Telegram.Bot.Common.Utils
{
    public class SettingsUtils
    {
        private const string SETTINGS_FILE = "appsettings.json";

        /// <summary>
        /// Reports failure through the return value and exception rather than throwing; it also
        /// fills botSettings.BaseUrl in place.
        /// </summary>
        public static bool TrySaveSettings(BotSettings botSettings, out Exception exception)
        {
            exception = null;

            try
            {
                var settingsPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), SETTINGS_FILE);
                dynamic json = JObject.Parse(File.ReadAllText(settingsPath));
                // BaseUrl is not asked by the configuration console: one already in the file is kept.
                botSettings.BaseUrl = botSettings.BaseUrl ?? (string)json.Telegram?.BaseUrl;
                // Serializing then reparsing yields a JObject to swap in; Telegram keys that
                // BotSettings lacks are dropped.
                dynamic settings = JObject.Parse(JsonConvert.SerializeObject(botSettings));
                json.Telegram = settings;
                File.WriteAllText(settingsPath, json.ToString());
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            return false;
        }

        public static BotSettings GetSettings()
        {
            var settingsPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), SETTINGS_FILE);
            dynamic json = JObject.Parse(File.ReadAllText(settingsPath));
            // A missing Telegram section makes this throw rather than return null.
            return JsonConvert.DeserializeObject<BotSettings>(((object)json.Telegram).ToString());
        }
    }
}
