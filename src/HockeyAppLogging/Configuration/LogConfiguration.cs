/*
 * Exposes app settings for log level and crash upload, reading the configuration on each property
 * access rather than caching it.
 */
using System.Configuration;

namespace CalteNor.Configuration
{
    internal class LogConfiguration
    {
        public const string LogSettingKey = "LogSetting";

        /// <summary>
        /// Case-insensitive match against LogSetting; a missing setting becomes empty, so then all
        /// three flags are false.
        /// </summary>
        public static bool IsLogErrorEnabled { get { return (LogSetting ?? string.Empty).ToLowerInvariant() == "error"; } }
        public static bool IsLogFullEnabled { get { return (LogSetting ?? string.Empty).ToLowerInvariant() == "full"; } }
        public static bool IsLogNoneEnabled { get { return (LogSetting ?? string.Empty).ToLowerInvariant() == "none"; } }

        public static string LogSetting { get { return ConfigurationManager.AppSettings[LogSettingKey]; } }
        public static string HockeyAppUploadURL { get { return ConfigurationManager.AppSettings["HockeyAppUploadCrashURL"]; } }
        public static string HockeyAppApplicationId { get { return ConfigurationManager.AppSettings["HockeyAppApplicationId"]; } }
        public static string HockeyAppApplicationBundleIdentifier { get { return ConfigurationManager.AppSettings["HockeyAppApplicationBundleIdentifier"]; } }
        public static string HockeyAppCrashReporterKey { get { return ConfigurationManager.AppSettings["HockeyAppCrashReporterKey"]; } }
        /// <summary>
        /// Fixed name of the embedded log-file template that HockeyAppCrash formats.
        /// </summary>
        public static string HockeyAppTemplateResourceName { get { return "CalteNor.HockeyApp.HockeyAppLogFileTemplate.txt"; } }
    }
}
