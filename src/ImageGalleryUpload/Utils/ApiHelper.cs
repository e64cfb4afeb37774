/*
 * Reads one appSettings value from a named config file in the program's base folder, opening it as
 * a mapped exe configuration instead of the running program's own config.
 */
using System;
using System.Configuration;
using System.IO;

namespace Utils
{
    public class ApiHelper
    {
        /// <summary>
        /// 读取程序目录下配置文件的appSettings值，文件或键不存在时返回null
        /// </summary>
        public static string GetURL(string configFile, string key)
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFile);
            KeyValueConfigurationElement setting = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings[key];
            // Settings[key] is null for a key that appSettings lacks, so that case returns null.
            return setting == null ? null : setting.Value;
        }
    }
}
