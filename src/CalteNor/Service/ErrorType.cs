/*
 * String constants for the log type field; the first three are crash types, the last marks
 * attachments.
 */
namespace CalteNor.Service
{
    /// <summary>
    /// Standard error types
    /// </summary>
    public static class ErrorType
    {
        public const string APPLE_ERROR = "appleError";
        public const string MANAGED_ERROR = "managedError";
        public const string HANDLED_ERROR = "handledError";
        public const string ATTACHMENT_ERROR = "errorAttachment";
    }
}
