using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CrashServer;
using Xunit;

namespace CalteNor.Tests
{
    /// <summary>
    /// ValvovoLogger through the HockeyApp logger, against the stand-in server on the port of the tests' App.config.
    /// </summary>
    public class HockeyAppLoggingTests : IDisposable
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "caltenor-" + Guid.NewGuid().ToString("N"));
        private readonly Server _server;

        public HockeyAppLoggingTests()
        {
            var uploadUrl = new Uri(ConfigurationManager.AppSettings["HockeyAppUploadCrashURL"]);
            _server = new Server(uploadUrl.GetLeftPart(UriPartial.Authority) + "/", _folder);
        }

        public void Dispose()
        {
            _server.Dispose();
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        private static Exception Crash()
        {
            try
            {
                try
                {
                    throw new InvalidOperationException("inner failure");
                }
                catch (Exception inner)
                {
                    throw new ApplicationException("outer failure", inner);
                }
            }
            catch (Exception exception)
            {
                return exception;
            }
        }

        /// <summary>
        /// The one crash the stand-in saved: its parts' file names, after the log file's content is checked.
        /// </summary>
        private string SavedCrash(out string[] files)
        {
            var crash = Directory.GetDirectories(Path.Combine(_folder, "test-app")).Single();
            files = Directory.GetFiles(crash).Select(Path.GetFileName).OrderBy(name => name).ToArray();

            var log = File.ReadAllText(Path.Combine(crash, "log.log"));
            Assert.Contains("Package: com.caltenor.tests", log);
            Assert.Contains("Version: 1.2.3", log);
            Assert.Contains("CrashReporter Key: test-reporter-key", log);
            Assert.Contains("outer failure", log);
            Assert.Contains("inner failure", log);
            return crash;
        }

        [Fact]
        public void Log_SendsTheLogFile()
        {
            ValvovoLogger.Log(Crash(), "1.2.3");

            string[] files;
            SavedCrash(out files);
            Assert.Equal(new[] { "log.log" }, files);
        }

        [Fact]
        public void Log_WithDetails_SendsUserDescriptionAndScreenshot()
        {
            ValvovoLogger.Log(Crash(), "the details", "1.2.3", "the user");

            string[] files;
            var crash = SavedCrash(out files);
            Assert.Equal(new[] { "description.txt", "log.log", "screenshot.png", "userID.txt" }, files);
            Assert.Equal("the user", File.ReadAllText(Path.Combine(crash, "userID.txt")));
            Assert.Equal("the details", File.ReadAllText(Path.Combine(crash, "description.txt")));
            Assert.Equal(PngSignature, File.ReadAllBytes(Path.Combine(crash, "screenshot.png")).Take(8));
        }

        [Fact]
        public async Task LogAsync_SendsTheLogFile()
        {
            await ValvovoLogger.LogAsync(Crash(), "1.2.3");

            string[] files;
            SavedCrash(out files);
            Assert.Equal(new[] { "log.log" }, files);
        }

        [Fact]
        public async Task LogAsync_WithDetails_SendsUserDescriptionAndTheCallersScreenshot()
        {
            var screenshot = PngSignature.Concat(new byte[] { 1, 2, 3 }).ToArray();

            await ValvovoLogger.LogAsync(Crash(), "the details", screenshot, "1.2.3", "the user");

            string[] files;
            var crash = SavedCrash(out files);
            Assert.Equal(new[] { "description.txt", "log.log", "screenshot.png", "userID.txt" }, files);
            Assert.Equal("the user", File.ReadAllText(Path.Combine(crash, "userID.txt")));
            Assert.Equal("the details", File.ReadAllText(Path.Combine(crash, "description.txt")));
            Assert.Equal(screenshot, File.ReadAllBytes(Path.Combine(crash, "screenshot.png")));
        }

        [Fact]
        public async Task Log_LeavesOutBlankUserDetailsAndEmptyScreenshot()
        {
            ValvovoLogger.Log(Crash(), " ", "1.2.3", "");
            string[] files;
            Directory.Delete(SavedCrash(out files), true);
            Assert.Equal(new[] { "log.log", "screenshot.png" }, files);

            await ValvovoLogger.LogAsync(Crash(), null, new byte[0], "1.2.3", " ");
            SavedCrash(out files);
            Assert.Equal(new[] { "log.log" }, files);
        }

        [Fact]
        public void LogSettingNone_SendsNothing()
        {
            Directory.CreateDirectory(_folder);
            var config = Path.Combine(_folder, "none.config");
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace("key=\"LogSetting\" value=\"full\"", "key=\"LogSetting\" value=\"none\""));
            var domain = AppDomain.CreateDomain("LogSetting none", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                domain.DoCallBack(() => ValvovoLogger.Log(Crash(), "1.2.3"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }

            Assert.False(Directory.Exists(Path.Combine(_folder, "test-app")));
        }
    }
}
