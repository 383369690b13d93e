/*
 * Contract for reporting an exception with an app version, either alone or with details text,
 * screenshot bytes and a user id, blocking or as a Task.
 */
using System;
using System.Threading.Tasks;

namespace CalteNor
{
    public interface ILogger
    {
        void Log(Exception exception, string appVersion);

        void Log(Exception exception, string details, byte[] screenshot, string appVersion, string userId);

        Task LogAsync(Exception exception, string appVersion);

        Task LogAsync(Exception exception, string details, byte[] screenshot, string appVersion, string userId);
    }
}
