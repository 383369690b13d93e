/*
 * Tests the ValvovoLogger overloads end to end. Each call must leave exactly one crash folder
 * under Folder/test-app, where the server writes one file per multipart part. SavedCrash checks
 * the log part's text for the package, version, reporter key and both exception messages, then
 * returns the crash folder and hands back the sorted file names. The expected name lists show
 * which optional parts each overload sends and which blank values it leaves out.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CalteNor.Tests
{
    /// <summary>
    /// ValvovoLogger through the HockeyApp logger, against the stand-in server on the port of the tests' App.config.
    /// </summary>
    public class HockeyAppLoggingTests : StandInTests
    {
        /// <summary>
        /// The one crash the stand-in saved: its parts' file names, after the log file's content is checked.
        /// </summary>
        private string SavedCrash(out string[] files)
        {
            // test-app is the appId in the configured upload URL. Single fails if the call made no
            // upload or more than one.
            var crash = Directory.GetDirectories(Path.Combine(Folder, "test-app")).Single();
            // Sorting the names makes the comparison independent of the order in which the parts
            // were sent.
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
            // This overload captures the screen itself, so only the PNG signature can be compared.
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
            // These bytes are a PNG signature followed by three bytes, not a whole image. The
            // comparison below shows the caller's bytes are sent unchanged rather than replaced by
            // a capture.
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
            // Blank details and an empty user id are left out, but a screenshot is still captured
            // because none is passed.
            ValvovoLogger.Log(Crash(), " ", "1.2.3", "");
            string[] files;
            // The first crash folder is deleted so that the Single in the next SavedCrash sees
            // only the second upload.
            Directory.Delete(SavedCrash(out files), true);
            Assert.Equal(new[] { "log.log", "screenshot.png" }, files);

            // An empty screenshot array is left out like the blank details and user id, leaving
            // only the log.
            await ValvovoLogger.LogAsync(Crash(), null, new byte[0], "1.2.3", " ");
            SavedCrash(out files);
            Assert.Equal(new[] { "log.log" }, files);
        }

        [Fact]
        public void LogSettingNone_SendsNothing()
        {
            // The call runs in an AppDomain whose LogSetting is none; the test-app folder not
            // existing means no upload reached the server.
            RunWithSetting("LogSetting", "none", () => ValvovoLogger.Log(Crash(), "1.2.3"));

            Assert.False(Directory.Exists(Path.Combine(Folder, "test-app")));
        }
    }
}
