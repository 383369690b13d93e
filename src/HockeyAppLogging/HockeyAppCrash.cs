/*
 * Renders one exception as a text log. An embedded template is filled with package, version, OS
 * and similar fields. The message and stack trace of each exception in the inner-exception chain
 * follow.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace CalteNor.HockeyApp
{
    internal class HockeyAppCrash
    {
        public HockeyAppCrash(Exception exception)
        {
            Exception = exception;
        }

        public string GetLogFileContent()
        {
            return GetCrashContent(GetCrashFormat());
        }

        private string GetCrashFormat()
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();

            // If the resource is absent the stream is null and the StreamReader constructor throws
            // ArgumentNullException.
            using (Stream resourceStream = executingAssembly.GetManifestResourceStream(Configuration.LogConfiguration.HockeyAppTemplateResourceName))
            using (StreamReader sr = new StreamReader(resourceStream))
            {
                return sr.ReadToEnd();
            }
        }

        private string GetCrashContent(string format)
        {
            var builder = new StringBuilder();
            Exception exp = Exception;
            // Template placeholders index these seven values in order, {0} Package through {6}
            // CrashReporterKey; literal braces in the template must be doubled or formatting
            // throws.
            builder.AppendFormat(format, Package, Version, OS, Manufacturer, Model, Date, CrashReporterKey);
            builder.AppendLine();
            // Outermost exception first, then each InnerException in turn until null.
            while (exp != null)
            {
                builder.AppendLine(exp.Message);
                builder.AppendLine(exp.StackTrace);

                exp = exp.InnerException;
            }
            return builder.ToString();
        }

        public string Package { get; set; }
        public string Version { get; set; }
        public string OS { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Date { get; set; }
        public string CrashReporterKey { get; set; }
        public Exception Exception { get; private set; }
    }
}
