using System.Configuration;

namespace Encore.Utilities
{
    /// <summary>
    /// Reads the running program's appSettings.
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// The integer setting under key, or defaultValue where it is missing or not an integer.
        /// </summary>
        public static int GetInt(string key, int defaultValue)
        {
            int value;
            return int.TryParse(ConfigurationManager.AppSettings[key], out value) ? value : defaultValue;
        }

        /// <summary>
        /// The setting under key, or defaultValue where it is missing.
        /// </summary>
        public static string GetString(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }
    }
}
