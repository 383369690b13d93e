/*
 * Gives each test instance its own running CrashServer and a new temporary folder, and Dispose
 * stops the server and deletes the folder. The prefix is the scheme, host and port of the
 * HockeyAppUploadCrashURL setting, so code that reads that setting reaches this server. Crash
 * supplies a nested exception with real stack traces, and RunWithSetting runs code under a copy of
 * App.config with one value changed.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text.RegularExpressions;
using CrashServer;

namespace CalteNor.Tests
{
    /// <summary>
    /// Starts the stand-in server on the port of the tests' App.config, saving to a folder of the test's own.
    /// </summary>
    public abstract class StandInTests : IDisposable
    {
        /// <summary>
        /// The eight-byte PNG file signature.
        /// </summary>
        protected static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>
        /// A new GUID per instance keeps one test's saved files out of the next test's checks.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "caltenor-" + Guid.NewGuid().ToString("N"));
        protected readonly string Prefix;
        private readonly Server _server;

        protected StandInTests()
        {
            var uploadUrl = new Uri(ConfigurationManager.AppSettings["HockeyAppUploadCrashURL"]);
            Prefix = uploadUrl.GetLeftPart(UriPartial.Authority) + "/";
            // Every instance listens on the same prefix. This works only because the assembly
            // attribute in ValvovoLoggerTests.cs turns off parallel tests and each server is
            // disposed before the next one starts.
            _server = new Server(Prefix, Folder);
        }

        public void Dispose()
        {
            // The server stops first, so it is no longer writing into the folder when the folder
            // is deleted.
            _server.Dispose();
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }

        protected static Exception Crash()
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
        /// Runs the callback in an application domain whose App.config has the setting's value replaced.
        /// </summary>
        protected void RunWithSetting(string key, string value, CrossAppDomainDelegate callback)
        {
            Directory.CreateDirectory(Folder);
            var config = Path.Combine(Folder, key + ".config");
            // Only an attribute pair written exactly as key="K" value="..." is replaced; a setting
            // written any other way is copied unchanged. For example, key="LogSetting" value="x"
            // becomes key="LogSetting" value="none".
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile),
                "key=\"" + key + "\" value=\"[^\"]*\"", "key=\"" + key + "\" value=\"" + value + "\""));
            // The same ApplicationBase lets the new domain load the test and library assemblies,
            // while the changed file becomes its App.config.
            var domain = AppDomain.CreateDomain(key, null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                domain.DoCallBack(callback);
            }
            finally
            {
                // Unloading in finally discards the domain and its settings even when the callback
                // throws.
                AppDomain.Unload(domain);
            }
        }
    }
}
