/*
 * Static entry point that forwards exceptions to one process-wide ILogger, plus registry switches
 * for logging and screenshots. The logger is chosen once in the static constructor and can be
 * replaced through SetLogger.
 */
using System;
using System.Threading.Tasks;
using Valvovo.Net.UI;
using Microsoft.Win32;

namespace CalteNor
{
    /// <summary>
    /// Logger settings.
    /// </summary>
    public class ValvovoLoggerSettings
    {
        /// <summary>
        /// Both switches live under this key in the current user's hive, as values in its Flags and
        /// Options subkeys.
        /// </summary>
        private const string bugTrapKey = @"HKEY_CURRENT_USER\Software\dalsalor\AlteRo\9.0\ValvovoBugTrap";
        private const string keyFlags = bugTrapKey + @"\Flags";
        private const string keyOptions = bugTrapKey + @"\Options";
        private const string valScreenShot = "ScreenShot";
        private const string valRunState = "RunState";

        /// <summary>
        /// Whether to take screen shot and include it in the log.
        /// </summary>
        public static bool TakeScreenShot
        {
            get
            {
                // Read on every access. GetValue returns null when the key is missing and the
                // default true when only the value is missing, so both mean on; a DWORD 0 reads as
                // false, any other number as true.
                return Convert.ToBoolean(Microsoft.Win32.Registry.GetValue(keyFlags, valScreenShot, true) ?? true);
            }
        }

        /// <summary>
        /// Whether logging is enabled.
        /// </summary>
        public static bool IsLoggingEnabled
        {
            get
            {
                return Convert.ToBoolean(Microsoft.Win32.Registry.GetValue(keyOptions, valRunState, true) ?? true);
            }
        }
    }

    /// <summary>
    /// Logs this application's crash log.
    /// </summary>
    public static class ValvovoLogger
    {
        private static ILogger _logger;

        static ValvovoLogger()
        {
            // Runs once before first use: LogSetting "none" in any case picks the no-op logger,
            // and any other value, including unset, picks HockeyAppLogger.
            _logger = CalteNor.Configuration.LogConfiguration.IsLogNoneEnabled ? (ILogger)new NullLogger() : new CalteNor.HockeyApp.HockeyAppLogger();
        }

        public static void SetLogger(ILogger logger)
        {
            // Affects every later call process-wide, since all entry points share this one field.
            _logger = logger;
        }

        public static void Log(Exception exception, string appVersion)
        {
            _logger.Log(exception, appVersion);
        }

        public static void Log(Exception exception, string details, string appVersion, string userId)
        {
            // Only this overload honours the registry switches; the other overloads forward
            // regardless of RunState.
            if (!ValvovoLoggerSettings.IsLoggingEnabled)
            {
                return;
            }

            byte[] screenShot = null;
            if (ValvovoLoggerSettings.TakeScreenShot)
            {
                // When the switch is off, null is passed on, and HockeyAppLogger then omits the
                // screenshot part.
                screenShot = ScreenHelper.Capture();
            }

            _logger.Log(exception, details, screenShot, appVersion, userId);
        }

        public static Task LogAsync(Exception exception, string appVersion)
        {
            return _logger.LogAsync(exception, appVersion);
        }

        public static Task LogAsync(Exception exception, string details, byte[] screenshot, string appVersion, string userId)
        {
            return _logger.LogAsync(exception, details, screenshot, appVersion, userId);
        }
    }
}
