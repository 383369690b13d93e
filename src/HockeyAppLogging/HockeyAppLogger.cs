/*
 * ILogger that posts a crash as a multipart form to the configured upload URL. Each method builds
 * the log text through HockeyAppCrash, adds optional form parts and posts with HttpHelper. Every
 * exception is swallowed, so logging never throws to the caller and a failed upload leaves no
 * trace.
 */
using Valvovo.Net.Http;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CalteNor.HockeyApp
{
    internal class HockeyAppLogger : ILogger
    {
        public void Log(Exception exception, string appVersion)
        {
            try
            {
                // Minimal form: only the log file part, with no user, description or screenshot.
                HttpHelper.Post(GetUrl(), new FormFile("log", "log.log", GetLogFileContent(exception, appVersion), "application/octet-stream"));
            }
            catch { }
        }

        public void Log(Exception exception, string details, byte[] screenshot, string appVersion, string userId)
        {
            try
            {
                var attachments = new List<FormItem>();

                // Optional parts are added only when present: userID when not blank, description
                // when details are not blank, the screenshot when it has bytes; the log part is
                // always sent.
                if (!string.IsNullOrWhiteSpace(userId))
                    attachments.Add(new FormItem("userID", userId));
                attachments.Add(new FormFile("log", "log.log", GetLogFileContent(exception, appVersion), "application/octet-stream"));

                if (!string.IsNullOrWhiteSpace(details))
                    attachments.Add(new FormFile("description", "description.txt", details, "application/octet-stream"));

                if (screenshot != null && screenshot.Length > 0)
                    attachments.Add(new FormFile("attachment0", "screenshot.png", screenshot, "image/png"));

                HttpHelper.Post(GetUrl(), attachments.ToArray());
            }
            catch { }
        }

        public async Task LogAsync(Exception exception, string appVersion)
        {
            try
            {
                // The await sits inside the try, so failures of the asynchronous post are
                // swallowed too.
                await HttpHelper.PostAsync(GetUrl(), new FormFile("log", "log.log", GetLogFileContent(exception, appVersion), "application/octet-stream"));
            }
            catch { }
        }

        public async Task LogAsync(Exception exception, string details, byte[] screenshot, string appVersion, string userId)
        {
            try
            {
                var attachments = new List<FormItem>();

                if (!string.IsNullOrWhiteSpace(userId))
                    attachments.Add(new FormItem("userID", userId));
                attachments.Add(new FormFile("log", "log.log", GetLogFileContent(exception, appVersion), "application/octet-stream"));

                if (!string.IsNullOrWhiteSpace(details))
                    attachments.Add(new FormFile("description", "description.txt", details, "application/octet-stream"));

                if (screenshot != null && screenshot.Length > 0)
                    attachments.Add(new FormFile("attachment0", "screenshot.png", screenshot, "image/png"));

                await HttpHelper.PostAsync(GetUrl(), attachments.ToArray());
            }
            catch { }
        }

        private string GetUrl()
        {
            // The upload URL setting acts as a format string; any {0} in it is replaced by the
            // application id.
            return string.Format(Configuration.LogConfiguration.HockeyAppUploadURL, Configuration.LogConfiguration.HockeyAppApplicationId);
        }

        private string GetLogFileContent(Exception exception, string appVersion)
        {
            // Date is UTC now in the current culture's default format; Manufacturer and Model are
            // empty, so their placeholders render as nothing.
            return new HockeyAppCrash(exception)
            {
                Package = Configuration.LogConfiguration.HockeyAppApplicationBundleIdentifier,
                Version = appVersion,
                OS = Environment.OSVersion.VersionString,
                Manufacturer = "",
                Model = "",
                Date = DateTime.UtcNow.ToString(),
                CrashReporterKey = Configuration.LogConfiguration.HockeyAppCrashReporterKey
            }.GetLogFileContent();
        }
    }
}
