/*
 * Checks that ValvovoLogger.Log hands a crash to a logger set with SetLogger, adding a PNG
 * screenshot, and does not call the logger while a RunState value of false is set under a per-user
 * registry key. The configured logger is read from the private static _logger field by reflection
 * and restored afterwards, and the earlier RunState is put back or deleted. The assembly attribute
 * turns off parallel tests for the whole test assembly, so this swap cannot affect other tests
 * running at the same time.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CalteNor;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalteNor.Tests
{
    public class ValvovoLoggerTests
    {
        private const string OptionsKey = @"Software\dalsalor\AlteRo\9.0\ValvovoBugTrap\Options";

        private class RecordingLogger : ILogger
        {
            /// <summary>
            /// Holds the arguments of the last call; null means the logger was not called.
            /// </summary>
            public object[] Call;

            public void Log(Exception exception, string appVersion) { Call = new object[] { exception, appVersion }; }

            public void Log(Exception exception, string details, byte[] screenshot, string appVersion, string userId)
            {
                Call = new object[] { exception, details, screenshot, appVersion, userId };
            }

            /// <summary>
            /// The asynchronous members throw, so the test passes only if Log uses the synchronous
            /// overloads.
            /// </summary>
            public Task LogAsync(Exception exception, string appVersion) { throw new NotSupportedException(); }

            public Task LogAsync(Exception exception, string details, byte[] screenshot, string appVersion, string userId) { throw new NotSupportedException(); }
        }

        [Fact]
        public void SetLogger_HandsOnTheCrashWithAScreenshot_UnlessLoggingIsOff()
        {
            var logger = new RecordingLogger();
            var exception = new InvalidOperationException("boom");
            var configured = typeof(ValvovoLogger).GetField("_logger", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            ValvovoLogger.SetLogger(logger);
            try
            {
                // The four-argument Log is expected to reach the five-argument logger overload
                // with a screenshot added in third place.
                ValvovoLogger.Log(exception, "details", "1.2.3", "user");

                Assert.Same(exception, logger.Call[0]);
                Assert.Equal("details", logger.Call[1]);
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, ((byte[])logger.Call[2]).Take(4));
                Assert.Equal("1.2.3", logger.Call[3]);
                Assert.Equal("user", logger.Call[4]);

                logger.Call = null;
                // CreateSubKey opens the key, or creates it if it does not exist, under the
                // current user.
                using (var options = Registry.CurrentUser.CreateSubKey(OptionsKey))
                {
                    var runState = options.GetValue("RunState");
                    // RegistryKey.SetValue stores a bool as the string "False".
                    options.SetValue("RunState", false);
                    try
                    {
                        ValvovoLogger.Log(exception, "details", "1.2.3", "user");
                    }
                    finally
                    {
                        // A RunState that did not exist before is deleted rather than left behind
                        // as false.
                        if (runState == null)
                            options.DeleteValue("RunState");
                        else
                            options.SetValue("RunState", runState);
                    }
                }
                Assert.Null(logger.Call);
            }
            finally
            {
                // Runs even when an assertion fails, so the configured logger is always put back
                // for later tests.
                ValvovoLogger.SetLogger((ILogger)configured);
            }
        }
    }
}
