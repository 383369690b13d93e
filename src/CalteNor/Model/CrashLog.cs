using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using CalteNor.Service;

namespace CalteNor.Model
{
    /// <summary>
    /// Shape of the server reply. The lower-case property names match the JSON keys because default
    /// Newtonsoft serialization uses names as written.
    /// </summary>
    public class CrashLogResponse
    {
        public string status { get; set; }
        public List<object> validDiagnosticsIds { get; set; }
        public List<object> throttledDiagnosticsIds { get; set; }
        public string correlationId { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// The request body is one list holding the crash log first and its attachments after it.
    /// </summary>
    public class CrashLogRequest
    {
        /// <summary>
        /// This is typed as the base class so crash logs and attachments can share the list.
        /// Newtonsoft writes each element by its runtime type, so derived properties still appear
        /// in the JSON.
        /// </summary>
        public List<BaseCrashLog> logs { get; set; }

        public CrashLogRequest()
        {
            logs = new List<BaseCrashLog>();
        }
    }

    /// <summary>
    /// Fields shared by every entry in a request, whether it is a crash or an attachment.
    /// </summary>
    public class BaseCrashLog
    {
        /// <summary>
        /// Date format for log timestamps.
        /// </summary>
        protected const string DATEFORMAT = "yyyy-MM-ddTHH:mm:ss.fffZ";

        /// <summary>
        /// Type of the error log
        /// </summary>
        /// <remarks>appleError,
        /// managedError,
        /// handledError</remarks>
        public string type { get; set; }

        /// <summary>
        /// The timestamp of the error log creation.
        /// </summary>
        public string timestamp { get; set; }

        /// <summary>
        /// Error device information.
        /// </summary>
        public DeviceInfo device { get; set; }

        /// <summary>
        /// To know error message raised while serialzing and deserializing the data.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string ErrorMessage { get; set; }


        /// <summary>
        /// The device block is created up front so a new log already carries device details before
        /// anything else is set.
        /// </summary>
        public BaseCrashLog()
        {
            device = new DeviceInfo();
        }
    }

    /// <summary>
    ///  The base error definition.
    /// </summary>
    public class CrashLog : BaseCrashLog
    {
        /// <summary>
        /// The time when application was started.
        /// </summary>
        public string appLaunchTimestamp { get; set; }

        /// <summary>
        /// Process user.
        /// </summary>
        public string userId { get; set; }

        /// <summary>
        /// Exception instance.
        /// </summary>
        public ExceptionInfo exception { get; set; }

        /// <summary>
        /// Process Id.
        /// </summary>
        public int processId { get; set; }

        /// <summary>
        /// Crash Id.
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// Crash session Id.
        /// </summary>
        public string sid { get; set; }

        /// <summary>
        /// Whether it causes process to shutdown.
        /// </summary>
        public bool fatal { get; set; }

        /// <summary>
        /// Process name.
        /// </summary>
        public string processName { get; set; }

        /// <summary>
        /// Assembly namespace.
        /// </summary>
        public string appNamespace { get; set; }

        /// <summary>
        /// These are excluded from the JSON. They are carried along so attachments built later can
        /// reuse the same assembly and version.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Assembly ExecuteAssemly { get; private set; }
        [Newtonsoft.Json.JsonIgnore]
        public string AppVersion { get; private set; }

        /// <summary>
        /// This leaves type, id and timestamps null. UploadCrash rejects such a log until type and
        /// id are filled in.
        /// </summary>
        public CrashLog()
        {
            exception = new ExceptionInfo();
            device = new DeviceInfo();
        }

        /// <summary>
        /// Builds a managed-error log from an exception. It throws ArgumentNullException for a null
        /// exception, assembly or process. Only one level of inner exception is recorded.
        /// </summary>
        public CrashLog(Exception ex, System.Reflection.Assembly executeAssembly, Process executeProcess, string appVersion = null, string userName = null)
        {

            if (ex == null)
                throw new ArgumentNullException("ex");

            if (executeAssembly == null)
                throw new ArgumentNullException("executeAssembly");

            if (executeProcess == null)
                throw new ArgumentNullException("executeProcess");

            AppVersion = appVersion;
            ExecuteAssemly = executeAssembly;

            exception = new ExceptionInfo();
            // AppVersion may be null or blank, in which case DeviceInfo falls back to the assembly
            // version.
            device = new DeviceInfo(executeAssembly, AppVersion);

            //Default Value
            type = ErrorType.MANAGED_ERROR;

            // This holds the assembly's full display name (name, version, culture, public key
            // token).
            appNamespace = ExecuteAssemly.GetName().ToString();

            // A new id for each log. Attachments point back to it through errorId.
            id = Guid.NewGuid().ToString();

            // The value comes from UtcNow, so the literal Z suffix in DATEFORMAT is accurate.
            timestamp = DateTime.UtcNow.ToString(DATEFORMAT);
            // Like timestamp, this is set when the object is constructed.
            appLaunchTimestamp = DateTime.UtcNow.ToString(DATEFORMAT);

            ///if userName is not null then user it other wise get user from the environment.
            if (string.IsNullOrEmpty(userName) || string.IsNullOrWhiteSpace(userName))
                userId = Environment.UserName;
            else
                userId = userName;

            // The id and name come from the process passed in, which need not be the current one.
            processId = executeProcess.Id;
            processName = executeProcess.ProcessName;

            #region Exeption
            // The full type name, for example System.InvalidOperationException.
            exception.type = ex.GetType().ToString();
            exception.message = ex.Message;
            // StackTrace is null for an exception that was never thrown. In that case frames is an
            // empty list.
            exception.stackTrace = ex.StackTrace;
            exception.frames = GetStackFrames(ex);

            //Get the first inner exception
            if (ex.InnerException != null)
                exception.innerExceptions.Add(GetInnerExceptionInfo(ex.InnerException));
            #endregion


        }

        /// <summary>
        /// One StackFrameInfo per frame, outermost call last. File and line need debug symbols.
        /// Without them lineNumber is 0 and fileName is null.
        /// </summary>
        public List<StackFrameInfo> GetStackFrames(Exception ex)
        {
            // Get stack trace for the exception with source file information
            var stackTrace = new StackTrace(ex, true);

            StackFrameInfo eachFrame;
            var stackFrames = new List<StackFrameInfo>();
            // Extract the pieces from the stack trace you need to populate StackFrame object
            for (int errorIndex = 0; errorIndex < stackTrace.FrameCount; errorIndex++)
            {
                var errorFrame = stackTrace.GetFrame(errorIndex);
                eachFrame = new StackFrameInfo();
                eachFrame.lineNumber = errorFrame.GetFileLineNumber();
                // GetMethod can return null for some frames. ReflectedType is null for methods
                // outside a type, so className may be null.
                eachFrame.methodName = errorFrame.GetMethod()?.Name;
                eachFrame.className = errorFrame.GetMethod()?.ReflectedType?.FullName;
                eachFrame.fileName = errorFrame.GetFileName();
                stackFrames.Add(eachFrame);
            }

            return stackFrames;
        }

        /// <summary>
        /// Gets the information of an inner exception.
        /// </summary>
        /// <param name="innerEx"></param>
        /// <returns></returns>
        public ExceptionInfo GetInnerExceptionInfo(Exception innerEx)
        {
            // A null argument yields an empty ExceptionInfo rather than null. Deeper inner
            // exceptions are not followed.
            var innerExceptionInfo = new ExceptionInfo();

            if (innerEx != null)
            {
                innerExceptionInfo.message = innerEx.Message;
                innerExceptionInfo.type = innerEx.GetType().ToString();
                innerExceptionInfo.stackTrace = innerEx.StackTrace;
                innerExceptionInfo.frames = GetStackFrames(innerEx);
            }

            return innerExceptionInfo;
        }
    }

    /// <summary>
    /// Environment snapshot taken at construction from the OS, the current thread culture and the
    /// local time zone.
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// The app's version number, for example "1.2.3".
        /// Maps to JSon serialized property, "appVersion".
        /// </summary>
        public string appVersion { get; set; }

        /// <summary>
        /// The app's build number, for example "4567".
        /// Maps to JSon serialized property, "appBuild".
        /// </summary>
        public string appBuild { get; set; }

        /// <summary>
        /// The SDK's name. Maps to JSon serialized property, "sdkName".
        /// </summary>
        public string sdkName { get; set; }

        /// <summary>
        /// The SDK's version. Maps to JSon serialized property, "sdkVersion".
        /// </summary>
        public string sdkVersion { get; set; }

        /// <summary>
        /// The mobile operating system or platform name. Examples are iOS, Android, Windows, Mac, and Linux.
        /// Maps to JSon serialized property, "osName".
        /// </summary>
        public string osName { get; set; }

        /// <summary>
        /// The mobile operating system or platform version. "5.1.1" for Android, "7.3" for iOS, "8" for Windows 8.
        /// Maps to JSon serialized property, "osVersion".
        /// </summary>
        public string osVersion { get; set; }

        /// <summary>
        /// The device model. Usually the brand name + the device name. Examples are "HTC One X", "iPhone 5", "Galaxy S3", "Moto G Play".
        /// Maps to JSon serialized property, "model".
        /// </summary>
        public string model { get; set; }

        /// <summary>
        /// The language code and region defined on the device in the format "{ISO language code}_{ISO country code}".
        /// Examples are "en_US", "fr_FR", "es_MX", "zh_CN".
        /// Maps to JSon serialized property, "locale".
        /// </summary>
        public string locale { get; set; }

        /// <summary>
        /// Time zone difference in minutes.
        /// Maps to JSon serialized property, "timeZoneOffset".
        /// </summary>
        public int timeZoneOffset { get; set; }

        /// <summary>
        /// Application version.
        /// </summary>
        /// <param name="executeAssembly"></param>
        /// <returns></returns>
        public string CurrentVersion(System.Reflection.Assembly executeAssembly)
        {
            var version = executeAssembly.GetName().Version;
            return version.ToString();
        }

        /// <summary>
        /// Application Build .
        /// </summary>
        /// <param name="executeAssembly"></param>
        /// <returns></returns>
        string CurrentBuild(System.Reflection.Assembly executeAssembly)
        {
            var version = executeAssembly.GetName().Version;
            return version.Build.ToString();
        }


        public object ApplicationDeployment { get; private set; }

        public DeviceInfo()
        {
            Init();
        }

        /// <summary>
        /// With a null assembly only the Init values are set, and appVersion, sdkVersion and
        /// appBuild stay null.
        /// </summary>
        public DeviceInfo(Assembly executeAssembly, string appVer)
        {
            Init();

            if (executeAssembly != null)
            {
                // A supplied version is used for both appVersion and sdkVersion. appBuild always
                // comes from the assembly.
                if (string.IsNullOrWhiteSpace(appVer))
                {
                    appVersion = CurrentVersion(executeAssembly);
                    sdkVersion = CurrentVersion(executeAssembly);
                }
                else
                {
                    appVersion = appVer;
                    sdkVersion = appVer;
                }

                appBuild = CurrentBuild(executeAssembly);
            }
        }

        void Init()
        {
            var system = Environment.OSVersion;
            sdkName = "appcenter.custom";
            // Culture names use a hyphen, for example "en-US". The invariant culture gives an
            // empty string.
            locale = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
            // The PlatformID enum name, for example "Win32NT".
            osName = system.Platform.ToString();
            osVersion = system.Version.ToString();
            // Minutes east of UTC: UTC+05:30 gives 330 and UTC-08:00 gives -480. Convert.ToInt32
            // rounds the double.
            timeZoneOffset = Convert.ToInt32(TimeZoneInfo.Local.GetUtcOffset(System.DateTime.UtcNow).TotalMinutes);
        }
    }

    /// <summary>
    /// Both lists start empty so serialization writes empty arrays rather than null.
    /// </summary>
    public class ExceptionInfo
    {
        /// <summary>
        /// The class name of the exception. Usually adds superclasses when possible, for example "Exception : type" instead of "Exception".
        /// Maps to JSon serialized property, "type".
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// An error string that contains information about the error. May not be present. Maps to JSon serialized property, "message".
        /// </summary>
        public string message { get; set; }

        /// <summary>
        /// The stack trace of the exception. Maps to JSon serialized property, "stackTrace".
        /// </summary>
        public string stackTrace { get; set; }

        /// <summary>
        /// A list of stack frames. Maps to JSon serialized property, "frames".
        /// </summary>
        public List<StackFrameInfo> frames { get; set; }

        /// <summary>
        /// A list of inner or cause exceptions. Maps to JSon serialized property, "innerExceptions".
        /// </summary>
        public List<ExceptionInfo> innerExceptions { get; set; }

        public ExceptionInfo()
        {
            frames = new List<StackFrameInfo>();
            innerExceptions = new List<ExceptionInfo>();
        }
    }

    public class StackFrameInfo
    {
        /// <summary>
        /// The absolute memory address of an element in the stack trace. Maps to JSon serialized property, "address".
        /// </summary>
        public string address { get; set; }

        /// <summary>
        /// The C#/.NET code associated with this stack frame. Maps to JSon serialized property, "code".
        /// </summary>
        public string code { get; set; }

        /// <summary>
        /// The C#/.NET class name associated with this stack frame. Maps to JSon serialized property, "className".
        /// </summary>
        public string className { get; set; }

        /// <summary>
        /// The method name associated with this stack frame. Maps to JSon serialized property, "methodName".
        /// </summary>
        public string methodName { get; set; }

        /// <summary>
        /// An integer representing the line number associated with this stack frame. Maps to JSon serialized property, "lineNumber".
        /// </summary>
        public int lineNumber { get; set; }

        /// <summary>
        /// File name of the executing stack frame associated with this stack trace element. Maps to JSon serialized property, "fileName".
        /// </summary>
        public string fileName { get; set; }

        public StackFrameInfo()
        {

        }

        /// <summary>
        /// Shorthand for a frame without a file; fileName stays null.
        /// </summary>
        public StackFrameInfo(string className, string methodName, int lineNumber)
        {
            this.className = className;
            this.methodName = methodName;
            this.lineNumber = lineNumber;
        }
    }

    /// <summary>
    /// Attachment information to crash error.
    /// </summary>
    public class ErrorAttachmentInfo : BaseCrashLog
    {
        /// <summary>
        /// The name every attachment starts with. It is kept unless the caller or InitFromFile
        /// replaces it.
        /// </summary>
        private const string DEFAULT_FILENAME = "screenshot.png";

        /// <summary>
        /// An identifier for this error attachment.
        /// Should be re-generated for each type of attachment.
        /// Maps to JSon serialized property, "id".
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// The identifier of the error report for this attachment. Maps to JSon serialized property, "errorId".
        /// </summary>
        public string errorId { get; set; }

        /// <summary>
        /// Content type of attachment. For screenshots use image/png, for view hierarchy json use
        /// application/json and for files use application/octet-stream or any iana. Maps to JSon serialized property, "contentType".
        /// </summary>
        public string contentType { get; set; }

        /// <summary>
        /// The file name of the attachment. Maps to JSon serialized property, "fileName".
        /// </summary>
        public string fileName { get; set; }

        /// <summary>
        /// The binary data of the attachment (as a base-64 encoded string). Maps to JSon serialized property, "data".
        /// </summary>
        public string data { get; set; }

        /// <summary>
        /// This leaves contentType and data unset. UploadCrash rejects the attachment until both
        /// are filled in.
        /// </summary>
        public ErrorAttachmentInfo(System.Reflection.Assembly executeAssembly, string appVersion)
        {
            InitData();
            device = new DeviceInfo(executeAssembly, appVersion);
        }

        /// <summary>
        /// Text payload. When isBase64 is false, data is UTF-8 encoded and then base64 encoded, so
        /// "hi" is stored as "aGk=".
        /// </summary>
        public ErrorAttachmentInfo(string contentType, string data, System.Reflection.Assembly executeAssembly, string appVersion, bool isBase64 = false)
        {
            if (string.IsNullOrEmpty(contentType))
                throw new ArgumentNullException("contentType");

            if (string.IsNullOrEmpty(data))
                throw new ArgumentNullException("data");

            InitData();
            this.contentType = contentType;
            // When isBase64 is true, the string is stored exactly as given, with no check that it
            // is valid base64.
            if (!isBase64)
                this.data = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(data));
            else
                this.data = data;

            device = new DeviceInfo(executeAssembly, appVersion);
        }

        /// <summary>
        /// Reads from the stream's current position to its end. The caller keeps ownership of the
        /// stream and disposes it.
        /// </summary>
        public ErrorAttachmentInfo(string contentType, System.IO.Stream data, System.Reflection.Assembly executeAssembly, string appVersion)
        {
            if (string.IsNullOrEmpty(contentType))
                throw new ArgumentNullException("contentType");

            if (data == null)
                throw new ArgumentNullException("data");

            InitData();

            byte[] bytes = null;
            using (var memoryStream = new System.IO.MemoryStream())
            {
                data.CopyTo(memoryStream);
                bytes = memoryStream.ToArray();
            }

            // An empty stream leaves data null, and UploadCrash then rejects this attachment.
            if (bytes != null && bytes.Length > 0)
                this.data = Convert.ToBase64String(bytes);

            device = new DeviceInfo(executeAssembly, appVersion);
            this.contentType = contentType;
        }

        public ErrorAttachmentInfo(string contentType, byte[] data, System.Reflection.Assembly executeAssembly, string appVersion)
        {
            if (string.IsNullOrEmpty(contentType))
                throw new ArgumentNullException("contentType");

            if (data == null)
                throw new ArgumentNullException("data");

            InitData();
            this.contentType = contentType;

            device = new DeviceInfo(executeAssembly, appVersion);

            // An empty array leaves data null, and UploadCrash then rejects this attachment.
            if (data != null && data.Length > 0)
                this.data = Convert.ToBase64String(data);
        }

        /// <summary>
        /// Loads <see cref="contentType"/> and <see cref="data"/> properties from a file.
        /// </summary>
        /// <param name="contentType">The content type of the file.</param>
        /// <param name="filePath">The path of the file to attacgh.</param>
        /// <exception cref="ArgumentNullException">Attachment content type must be provided</exception>
        /// <exception cref="ArgumentNullException">filePath</exception>
        public void InitFromFile(string contentType, string filePath)
        {
            if (string.IsNullOrEmpty(contentType))
                throw new ArgumentNullException("contentType");

            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException("filePath");

            if (!System.IO.File.Exists(filePath))
                throw new ArgumentNullException("filePath does not exist");

            // InitData resets fileName to the default, so it must run before the real file name is
            // assigned.
            InitData();

            System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);

            fileName = fileInfo.Name;
            // The whole file is loaded into memory. Base64 grows it by a third: every 3 bytes
            // become 4 characters.
            var bytes = System.IO.File.ReadAllBytes(filePath);
            data = Convert.ToBase64String(bytes);
            this.contentType = contentType;
        }

        /// <summary>
        /// Marks the entry as an attachment and stamps the current UTC time. The device is set
        /// separately by each constructor.
        /// </summary>
        void InitData()
        {
            fileName = DEFAULT_FILENAME;
            timestamp = DateTime.UtcNow.ToString(DATEFORMAT);

            type = ErrorType.ATTACHMENT_ERROR;
        }
    }
}
