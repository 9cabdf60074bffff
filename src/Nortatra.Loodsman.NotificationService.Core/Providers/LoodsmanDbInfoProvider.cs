/*
 * Lists the configured databases from an INI file whose folder is read from a registry value.
 * GetDataBases returns an empty sequence when the file is missing. Otherwise it returns a lazy
 * iterator, so the file is parsed only when the caller enumerates, and again on every enumeration.
 */
using IniParser;
using IniParser.Model;
using IniParser.Parser;
using Nortatra.Loodsman.NotificationService.Core.Models;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;

namespace Nortatra.Loodsman.NotificationService.Core.Providers
{
    public class LoodsmanDbInfoProvider : ILoodsmanDbInfoProvider
    {
        const string LOODSMAN_SETTING_FILENAME = "LoodsmanCommon.ini";
    
        const string COD_FOLDER_REGISTRY_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\WELLETEC\Loodsman";
        const string COD_FOLDER_REGISTRY_VALUENAME = "CommonPath";

        public IEnumerable<LoodsmanDbInfo> GetDataBases()
        {
            var iniFilepath = GetSettingFilePath();
            if (!File.Exists(iniFilepath))
            {
                return Enumerable.Empty<LoodsmanDbInfo>();
            }
            return GetDBInfoFromFile(iniFilepath);
        }


        private IEnumerable<LoodsmanDbInfo> GetDBInfoFromFile(string iniFilepath)
        {
            
            // Duplicate keys are accepted instead of aborting the parse.
            var parser = new FileIniDataParser(new IniDataParser() { Configuration = { AllowDuplicateKeys = true } });
            var data = parser.ReadFile(iniFilepath);
            var keyDataCollection = data["Databases"];
            foreach (var keyData in keyDataCollection)
            {
                // Each key of the Databases section becomes one entry; for example, PLM=SRV\SQL
                // gives DataBase PLM and Instance SRV\SQL.
                yield return new LoodsmanDbInfo
                {
                    DataBase = keyData.KeyName,
                    Instance = keyData.Value
                };
            }
        }

        private string GetSettingFilePath()
        {
            // A missing value yields the empty default, and a missing key yields null, which is
            // mapped to empty. In both cases the path falls back to the bare file name, resolved
            // against the current directory.
            return Path.Combine(
                Microsoft.Win32.Registry.GetValue(
                    COD_FOLDER_REGISTRY_KEY,
                    COD_FOLDER_REGISTRY_VALUENAME,
                    string.Empty)?.ToString() ?? string.Empty,
                    LOODSMAN_SETTING_FILENAME);
            
        }
    }
}
