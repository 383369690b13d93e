/*
 * Builds a crash report from a CrashLog plus optional screenshot and text attachments, then posts
 * it as JSON with two identifying headers. The details overload gathers the attachments and hands
 * them to the list overload. The list overload validates them, links each attachment to the crash
 * id, and sends the request through APIClient. The result is true only on HTTP 200, and failure
 * text is left in ErrorMessage. Endpoint and ids come either from app settings or from constructor
 * arguments.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Threading.Tasks;
using CalteNor.Model;
using System.Collections.Specialized;
using CalteNor.APIClient;
using CalteNor.Configuration;
using Valvovo.Net.UI;

namespace CalteNor.Service
{
    public class CrashReportService
    {
        /// <summary>
        /// Header names sent with every upload; their values are AppId and InstallId respectively.
        /// </summary>
        public const string APPID_HEADER_KEY = "app-secret";
        public const string INSTALLID_HEADER_KEY = "install-id";

        /// <summary>
        /// Server end point.
        /// </summary>
        public string EndPoint { get; set; }

        /// <summary>
        /// Use the application id as access key.
        /// </summary>
        public string AppId { get; set; }

        /// <summary>
        /// Use the install id as device identifier.
        /// </summary>
        public string InstallId { get; set; }

        /// <summary>
        /// Holds the last failure text from either UploadCrash overload; it is overwritten but
        /// never cleared, so a value can outlive the call that set it.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Each setting must be non-empty or construction throws ArgumentNullException, so a
        /// misconfiguration fails here rather than at upload time; InstallId is filled from the
        /// crash reporter key setting.
        /// </summary>
        public CrashReportService()
        {
            if (string.IsNullOrEmpty(LogConfiguration.HockeyAppUploadURL))
                throw new ArgumentNullException("LogConfiguration.HockeyAppUploadURL");
            if (string.IsNullOrEmpty(LogConfiguration.HockeyAppApplicationId))
                throw new ArgumentNullException("LogConfiguration.HockeyAppApplicationId");
            if (string.IsNullOrEmpty(LogConfiguration.HockeyAppCrashReporterKey))
                throw new ArgumentNullException("LogConfiguration.HockeyAppCrashReporterKey");

            EndPoint = LogConfiguration.HockeyAppUploadURL;
            AppId = LogConfiguration.HockeyAppApplicationId;
            InstallId = LogConfiguration.HockeyAppCrashReporterKey;
        }

        /// <summary>
        /// Same checks for values supplied directly; an empty string is rejected like null, but a
        /// whitespace-only value passes.
        /// </summary>
        public CrashReportService(string endPoint, string appId, string installId)
        {
            if (string.IsNullOrEmpty(endPoint))
                throw new ArgumentNullException("endpoint");
            if (string.IsNullOrEmpty(appId))
                throw new ArgumentNullException("appId");
            if (string.IsNullOrEmpty(installId))
                throw new ArgumentNullException("installId");

            EndPoint = endPoint;
            AppId = appId;
            InstallId = installId;
        }

        /// <summary>
        /// Upload crash attachments
        /// </summary>
        public async Task<bool> UploadCrash(CrashLog crashLog, string crashDetail = null)
        {
            // Stays false unless the delegated upload returns true, including when building an
            // attachment throws.
            bool processResult = false;
            try
            {
                ///Using List of ErrorAttachmentInfo instead of array type because Inserting extra attachment have to convert the array to a list
                List<ErrorAttachmentInfo> attachments = new List<ErrorAttachmentInfo>();
                ErrorAttachmentInfo attachment = null;
                // The screenshot switch is re-read from the registry on every call; when on, a PNG
                // capture becomes the binary attachment.
                if (ValvovoLoggerSettings.TakeScreenShot)
                {
                    byte[] screenShot = ScreenHelper.Capture();
                    attachment = new ErrorAttachmentInfo("image/png", screenShot, crashLog.ExecuteAssemly, crashLog.AppVersion);
                    attachment.fileName = "screenshot.png";
                    attachments.Add(attachment);
                }

                // Only details with non-whitespace content become a text attachment, which the
                // string constructor UTF-8 encodes to base64.
                if (!string.IsNullOrEmpty(crashDetail) && !string.IsNullOrWhiteSpace(crashDetail))
                {
                    attachment = new ErrorAttachmentInfo("text/plain", crashDetail, crashLog.ExecuteAssemly, crashLog.AppVersion);
                    attachment.fileName = "crashDetail.txt";
                    attachments.Add(attachment);
                }

                // At most two attachments reach the list overload, matching its limit; its
                // argument exceptions are caught below and surface as false plus ErrorMessage.
                processResult = await UploadCrash(crashLog, attachments);
            }
            catch (Exception exception)
            {
                ErrorMessage = exception.Message;
            }
            return processResult;
        }

        /// <summary>
        /// Upload crash attachments
        /// </summary>
        public async Task<bool> UploadCrash(CrashLog crashLog, List<ErrorAttachmentInfo> errorAttachments)
        {
            var requestResult = false;

            // These checks sit outside the try, so unlike the details overload this one throws
            // them to its caller.
            if (crashLog == null)
                throw new ArgumentNullException("crashLog");

            // Case-insensitive: type must be appleError, handledError or managedError;
            // errorAttachment, null or anything else throws.
            if (string.IsNullOrEmpty(crashLog.type) ||
                (string.Compare(crashLog.type, ErrorType.APPLE_ERROR, true) != 0 &&
                string.Compare(crashLog.type, ErrorType.HANDLED_ERROR, true) != 0 &&
                string.Compare(crashLog.type, ErrorType.MANAGED_ERROR, true) != 0))
                throw new ArgumentOutOfRangeException("crashLog.type should be one of the following values : " + ErrorType.APPLE_ERROR + ", " + ErrorType.MANAGED_ERROR + " or " + ErrorType.HANDLED_ERROR);

            // Required because every attachment's errorId is copied from it.
            if (string.IsNullOrEmpty(crashLog.id))
                throw new ArgumentNullException("crashLog.id");

            if (errorAttachments != null && errorAttachments.Count > 0)
            {
                // Example: screenshot plus text is 2 and passes; a third attachment throws before
                // anything is sent.
                if (errorAttachments != null && errorAttachments.Count > 2)
                {
                    throw new ArgumentOutOfRangeException("You can only add one binary and one text attachment to a crash report.");
                }
                foreach (var attachment in errorAttachments)
                {
                    // The byte[] and Stream constructors leave data null for empty input, so an
                    // empty screenshot fails here.
                    if (string.IsNullOrEmpty(attachment.data))
                        throw new ArgumentNullException("errorAttachments.data");

                    if (string.IsNullOrEmpty(attachment.contentType))
                        throw new ArgumentNullException("errorAttachments.contentType");
                }
            }

            try
            {
                // The crash log goes first, followed by its attachments, all in one request body.
                var requestLog = new CrashLogRequest();
                requestLog.logs = new List<BaseCrashLog>();
                requestLog.logs.Add(crashLog);
                //Insert Attachments only if it is provide.
                if (errorAttachments != null && errorAttachments.Count > 0)
                {
                    for (int attachIndex = 0; attachIndex < errorAttachments.Count; attachIndex++)
                    {
                        var attachment = errorAttachments[attachIndex];
                        if (attachment != null)
                            attachment.errorId = crashLog.id;
                        // Keeps an id the caller set and generates a GUID only when it is missing.
                        if (string.IsNullOrEmpty(attachment.id))
                            attachment.id = Guid.NewGuid().ToString();
                        requestLog.logs.Add(attachment);
                    }
                }


                var requestheader = new System.Collections.Specialized.NameValueCollection();

                requestheader.Add(APPID_HEADER_KEY, AppId);
                requestheader.Add(INSTALLID_HEADER_KEY, InstallId);

                // A fresh client per call, so its ResponseStatus and ErrorMessage reflect only
                // this request.
                var client = new APIClient<CrashLogRequest, CrashLogResponse>();
                var responseLog = await client.SendData(requestLog, EndPoint, requestheader);

                // Only exactly 200 counts as success; other 2xx codes, and the InternalServerError
                // the client records on exceptions, both give false.
                if (client.ResponseStatus == HttpStatusCode.OK)
                    requestResult = true;
                else
                    requestResult = false;

                // A message from the server takes precedence over the client's transport error;
                // even a 200 response sets ErrorMessage when its body has a message.
                if (responseLog != null && !string.IsNullOrEmpty(responseLog.message))
                    ErrorMessage = responseLog.message;
                else if (!string.IsNullOrEmpty(client.ErrorMessage))
                    ErrorMessage = client.ErrorMessage;
            }
            catch (Exception exception)
            {
                ErrorMessage = exception.Message;
                requestResult = false;
            }

            return requestResult;
        }
    }
}
