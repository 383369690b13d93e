using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using CalteNor;
using CalteNor.Model;
using CalteNor.Service;

namespace CalteNor.Example
{
    /// <summary>
    /// Does the host program's part: catches a crash and hands it to CalteNor.
    /// Arguments: [details] [screenshot.png, also attached to the App Center report]
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var details = args.Length > 0 ? args[0] : null;
            // File.ReadAllBytes throws if the path in args[1] does not exist, so a bad screenshot
            // path ends the program before anything is reported.
            var screenshot = args.Length > 1 ? File.ReadAllBytes(args[1]) : null;
            var assembly = Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version.ToString();
            var user = Environment.UserName;

            // Throwing and catching, rather than only constructing, gives both exceptions a stack
            // trace, and the wrapping gives the reported exception an InnerException.
            Exception crash;
            try
            {
                try
                {
                    throw new InvalidOperationException("The example's inner failure.");
                }
                catch (Exception inner)
                {
                    throw new ApplicationException("The example crashed.", inner);
                }
            }
            catch (Exception exception)
            {
                crash = exception;
            }

            ValvovoLogger.Log(crash, version);
            Console.WriteLine("Log(exception, {0})", version);

            ValvovoLogger.Log(crash, details, version, user);
            Console.WriteLine("Log(exception, details, {0}, {1})", version, user);

            await ValvovoLogger.LogAsync(crash, version);
            Console.WriteLine("LogAsync(exception, {0})", version);

            await ValvovoLogger.LogAsync(crash, details, screenshot, version, user);
            Console.WriteLine("LogAsync(exception, details, screenshot, {0}, {1})", version, user);

            var crashLog = new CrashLog(crash, assembly, Process.GetCurrentProcess(), version, user);
            // The tests use the same argument order and find the saved report under a folder named
            // after the second argument, so here it would be example-app.
            var service = new CrashReportService("http://localhost:5080/logs?Api-Version=1.0.0", "example-app", "example-install");

            var result = await service.UploadCrash(crashLog, details);
            Console.WriteLine("UploadCrash(crashLog, details): {0} {1}", result, service.ErrorMessage);

            var attachments = new List<ErrorAttachmentInfo>();
            // An empty list is still uploaded when no screenshot path is given;
            // DefaultService_TakesEndpointAppIdAndInstallIdFromTheSettings_AndNeedsEach expects
            // that to succeed.
            if (args.Length > 1)
            {
                var attachment = new ErrorAttachmentInfo(assembly, version);
                // InitFromFile must run before the upload, because
                // UploadCrash_RefusesABadCrashLogOrAttachments expects an attachment that was only
                // constructed to throw ArgumentNullException.
                attachment.InitFromFile("image/png", args[1]);
                attachments.Add(attachment);
            }
            result = await service.UploadCrash(crashLog, attachments);
            Console.WriteLine("UploadCrash(crashLog, attachments): {0} {1}", result, service.ErrorMessage);
        }
    }
}
