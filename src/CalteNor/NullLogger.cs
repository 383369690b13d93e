/*
 * No-op ILogger picked when logging is configured off: the Log overloads do nothing and the
 * LogAsync overloads return an already completed task, so callers can still await them.
 */
using System;
using System.Threading.Tasks;

namespace CalteNor
{
    internal class NullLogger : ILogger
    {
        public void Log(Exception exception, string appVersion) { }

        public void Log(Exception exception, string details, byte[] screenshot, string appVersion, string userId) { }

        public Task LogAsync(Exception exception, string appVersion)
        {
            return Task.FromResult<bool>(true);
        }

        public Task LogAsync(Exception exception, string details, byte[] screenshot, string appVersion, string userId)
        {
            return Task.FromResult<bool>(true);
        }
    }
}
