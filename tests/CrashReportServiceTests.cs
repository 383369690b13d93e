/*
 * Tests CrashReportService and APIClient against CrashServer, reading back the JSON body the
 * server saves under Folder/<app secret>/ to see what was sent. SavedLogs parses that single saved
 * file, checks that the first log is the managedError built from StandInTests.Crash, and checks
 * that every later log carries the crash log's id as errorId. The tests then check the attachments
 * by position, decoding their base64 data. Other tests cover argument checks, failure when no
 * server listens, defaults taken from App.config, and the HTTP method APIClient uses for each
 * DataAction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using CalteNor.APIClient;
using CalteNor.Model;
using CalteNor.Service;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalteNor.Tests
{
    /// <summary>
    /// CrashReportService through APIClient, against the stand-in server's App Center ingestion endpoint.
    /// </summary>
    public class CrashReportServiceTests : StandInTests
    {
        private static readonly Assembly TestAssembly = typeof(CrashReportServiceTests).Assembly;

        private CrashReportService Service()
        {
            // The second argument reaches the server as the app-secret header, so reports land in
            // Folder/test-secret, the folder SavedLogs and the refusal test look in.
            return new CrashReportService(Prefix + "logs?Api-Version=1.0.0", "test-secret", "test-install");
        }

        private static CrashLog NewCrashLog()
        {
            // Each call builds a new crash log, and SavedLogs requires its id to be the errorId of
            // every attachment sent with it.
            return new CrashLog(Crash(), TestAssembly, Process.GetCurrentProcess(), "1.2.3", "the user");
        }

        private static string Decode(JToken attachment)
        {
            // Assumes UTF-8 text in the base64 data field. For example, "dGhlIGRldGFpbA==" decodes
            // to "the detail".
            return Encoding.UTF8.GetString(Convert.FromBase64String((string)attachment["data"]));
        }

        /// <summary>
        /// The logs of the one report saved under the app secret, after the crash log and the attachments' errorId are checked.
        /// </summary>
        private JArray SavedLogs(string appSecret, CrashLog crashLog)
        {
            // Single fails the test unless exactly one report file was saved, so each test may
            // make only one successful POST to the logs path. GetFiles throws if nothing was saved
            // at all.
            var report = Directory.GetFiles(Path.Combine(Folder, appSecret)).Single();
            var logs = (JArray)JObject.Parse(File.ReadAllText(report))["logs"];

            var exception = logs[0]["exception"];
            Assert.Equal("managedError", (string)logs[0]["type"]);
            Assert.Equal("outer failure", (string)exception["message"]);
            Assert.Equal("inner failure", (string)exception["innerExceptions"][0]["message"]);
            // Frame 0 is the throw site of the outer exception, which StandInTests.Crash raises
            // itself.
            Assert.Equal("Crash", (string)exception["frames"][0]["methodName"]);
            Assert.Equal(typeof(StandInTests).FullName, (string)exception["frames"][0]["className"]);
            // With no attachments, Skip(1) is empty and this check passes without testing
            // anything.
            Assert.All(logs.Skip(1), attachment => Assert.Equal(crashLog.id, (string)attachment["errorId"]));
            return logs;
        }

        [Fact]
        public async Task UploadCrash_WithDetail_SendsTheScreenshotAndTheDetail()
        {
            var crashLog = NewCrashLog();

            Assert.True(await Service().UploadCrash(crashLog, "the detail"));

            var logs = SavedLogs("test-secret", crashLog);
            // Three logs means the crash, a screenshot and the detail text. No screenshot was
            // passed, so the test expects UploadCrash to capture one itself, and it checks only
            // the PNG signature because the image varies.
            Assert.Equal(3, logs.Count);
            Assert.Equal("screenshot.png", (string)logs[1]["fileName"]);
            Assert.Equal(PngSignature, Convert.FromBase64String((string)logs[1]["data"]).Take(8));
            Assert.Equal("crashDetail.txt", (string)logs[2]["fileName"]);
            Assert.Equal("the detail", Decode(logs[2]));
        }

        [Fact]
        public async Task UploadCrash_WithAttachments_SendsAFileAndAStream()
        {
            // The folder must exist before notes.txt is written. SavedLogs looks only in the
            // test-secret subfolder, so this file is not taken for a report.
            Directory.CreateDirectory(Folder);
            var file = Path.Combine(Folder, "notes.txt");
            File.WriteAllText(file, "from a file");
            var fromFile = new ErrorAttachmentInfo(TestAssembly, "1.2.3");
            fromFile.InitFromFile("text/plain", file);
            var fromStream = new ErrorAttachmentInfo("text/plain", new MemoryStream(Encoding.UTF8.GetBytes("from a stream")), TestAssembly, "1.2.3");
            var crashLog = NewCrashLog();

            Assert.True(await Service().UploadCrash(crashLog, new List<ErrorAttachmentInfo> { fromFile, fromStream }));

            var logs = SavedLogs("test-secret", crashLog);
            Assert.Equal(3, logs.Count);
            Assert.Equal("notes.txt", (string)logs[1]["fileName"]);
            Assert.Equal("from a file", Decode(logs[1]));
            // Only the file attachment's name is checked; the stream attachment is checked by its
            // content alone.
            Assert.Equal("from a stream", Decode(logs[2]));
        }

        [Fact]
        public void CrashLog_OfACrashInGeneratedCode_KeepsEachFrame()
        {
            // The exception comes from a delegate compiled from an expression tree, and
            // Record.Exception returns it instead of failing. The test expects the crash log to
            // keep its message and at least one frame.
            var generated = Expression.Lambda<Action>(Expression.Throw(Expression.Constant(new InvalidOperationException("generated failure")))).Compile();

            var crashLog = new CrashLog(Record.Exception(generated), TestAssembly, Process.GetCurrentProcess(), "1.2.3", "the user");

            Assert.Equal("generated failure", crashLog.exception.message);
            Assert.NotEmpty(crashLog.exception.frames);
        }

        [Fact]
        public void DefaultService_TakesEndpointAppIdAndInstallIdFromTheSettings_AndNeedsEach()
        {
            // The lambda runs in another AppDomain whose HockeyAppUploadCrashURL points at this
            // server. A CrossAppDomainDelegate returns void, so the task is waited on with Result
            // instead of await.
            RunWithSetting("HockeyAppUploadCrashURL", Prefix + "logs",
                () => Assert.True(new CrashReportService().UploadCrash(NewCrashLog(), new List<ErrorAttachmentInfo>()).Result));
            // The report lands in Folder/test-app, so the parameterless constructor took its app
            // secret from App.config.
            Assert.Single(Directory.GetFiles(Path.Combine(Folder, "test-app")));

            // Blanking HockeyAppCrashReporterKey must make the constructor itself throw, before
            // any upload.
            Assert.Throws<ArgumentNullException>(() => RunWithSetting("HockeyAppCrashReporterKey", "", () => new CrashReportService()));
        }

        [Fact]
        public async Task UploadCrash_RefusesABadCrashLogOrAttachments()
        {
            var service = Service();
            var wrongType = NewCrashLog();
            wrongType.type = ErrorType.ATTACHMENT_ERROR;
            var noId = NewCrashLog();
            noId.id = null;
            var text = new ErrorAttachmentInfo("text/plain", "text", TestAssembly, "1.2.3");

            // Each call breaks one rule: a crash log whose type is not a crash, a null id, three
            // attachments, and an attachment that was never initialised.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.UploadCrash(wrongType, new List<ErrorAttachmentInfo>()));
            await Assert.ThrowsAsync<ArgumentNullException>(() => service.UploadCrash(noId, new List<ErrorAttachmentInfo>()));
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.UploadCrash(NewCrashLog(), new List<ErrorAttachmentInfo> { text, text, text }));
            await Assert.ThrowsAsync<ArgumentNullException>(() => service.UploadCrash(NewCrashLog(), new List<ErrorAttachmentInfo> { new ErrorAttachmentInfo(TestAssembly, "1.2.3") }));
            // No folder means none of the refused calls reached the server, so the checks run
            // before any request.
            Assert.False(Directory.Exists(Path.Combine(Folder, "test-secret")));
        }

        [Fact]
        public async Task UploadCrash_WhereNothingListens_IsFalseWithTheError()
        {
            // Nothing listens on port 1, so the call must return false with an error message
            // rather than throw.
            var service = new CrashReportService("http://localhost:1/logs", "test-secret", "test-install");

            Assert.False(await service.UploadCrash(NewCrashLog(), new List<ErrorAttachmentInfo>()));
            Assert.False(string.IsNullOrEmpty(service.ErrorMessage));
        }

        [Fact]
        public async Task SendData_UsesTheActionsMethod_AndReadsTheAnswer()
        {
            var methods = new Dictionary<DataAction, string> { { DataAction.Update, "PUT" }, { DataAction.Delete, "DELETE" }, { DataAction.Get, "GET" } };
            foreach (var method in methods)
            {
                // A new client for each method keeps ResponseStatus from carrying over from the
                // previous loop.
                var client = new APIClient<CrashLogRequest, CrashLogResponse>();

                var answer = await client.SendData(null, Prefix + "logs", null, method.Key);

                Assert.Equal(HttpStatusCode.NotFound, client.ResponseStatus);
                // The server answers every request that is neither a POST to logs nor a crash
                // upload with 404 and a message naming the method and path. For DataAction.Delete
                // that is "Not found: DELETE /logs", which shows the method APIClient used.
                Assert.Equal("Not found: " + method.Value + " /logs", answer.message);
            }
        }
    }
}
