using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Jaldedor.Services
{
    /// <summary>
    /// Small persistent key/value store for the settings, kept as settings.json in the app's data
    /// folder beside the log; every Set writes the whole file.
    /// </summary>
    public static class DBService
    {
        public const string LANG_KEY = "lang";
        public const string REMEMBERME_KEY = "rememberme";
        public const string TOKEN_KEY = "token";
        public const string LICENSE_KEY = "license";
        public const string PORT_KEY = "port";
        public const string IP_KEY = "ip";

        private static readonly object _Lock = new object();

        private static Dictionary<string, string> _Store = new Dictionary<string, string>();

        /// <summary>
        /// ApplicationData/Jaldedor/Xcalscan: the log, the settings and the agent live here.
        /// </summary>
        public static string DataDirPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Jaldedor", "Xcalscan");

        private static string StorePath => Path.Combine(DataDirPath, "settings.json");

        /// <summary>
        /// Creates the data folder when missing and loads what earlier runs stored.
        /// </summary>
        public static void Init()
        {
            lock (_Lock)
            {
                Directory.CreateDirectory(DataDirPath);
                _Store = File.Exists(StorePath)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(StorePath)) ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Returns null for a key never set.
        /// </summary>
        public static string Get(string key)
        {
            lock (_Lock)
            {
                return _Store.TryGetValue(key, out var value) ? value : null;
            }
        }

        public static void Set(string key, string value)
        {
            lock (_Lock)
            {
                _Store[key] = value;
                File.WriteAllText(StorePath, JsonConvert.SerializeObject(_Store, Formatting.Indented));
            }
        }
    }
}
