// Stand-in for the HockeyApp crash upload and App Center ingestion servers, which can't be had:
// it takes POST {prefix}api/2/apps/{appId}/crashes/upload as multipart/form-data and saves each part
// under <folder>/<appId>/<crash id>/, and POST {prefix}logs as JSON, saved as
// <folder>/<app-secret>/<correlation id>.json.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CrashServer
{
    public class Server : IDisposable
    {
        private static readonly Regex UploadPath = new Regex("^api/2/apps/([^/]+)/crashes/upload$");

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _basePath;
        private readonly string _folder;

        public Server(string prefix, string folder)
        {
            _basePath = new Uri(prefix).AbsolutePath;
            _folder = folder;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Listen);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }

                try
                {
                    await Handle(context.Request, context.Response);
                }
                catch (Exception exception)
                {
                    Answer(context.Response, 500, new { message = exception.Message });
                }
            }
        }

        private async Task Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = request.Url.AbsolutePath.Substring(_basePath.Length);
            var upload = UploadPath.Match(path);

            if (request.HttpMethod == "POST" && upload.Success)
                await SaveCrash(upload.Groups[1].Value, request, response);
            else if (request.HttpMethod == "POST" && path == "logs")
                await SaveLogs(request, response);
            else
                Answer(response, 404, new { message = "Not found: " + request.HttpMethod + " " + request.Url.AbsolutePath });
        }

        private async Task SaveCrash(string appId, HttpListenerRequest request, HttpListenerResponse response)
        {
            var content = new StreamContent(request.InputStream);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
            var parts = (await content.ReadAsMultipartAsync()).Contents;

            if (!parts.Any(part => Unquote(part.Headers.ContentDisposition.Name) == "log"))
            {
                Answer(response, 422, new { message = "The crash has no log part." });
                return;
            }

            var crashId = Guid.NewGuid().ToString("N");
            var crashFolder = Directory.CreateDirectory(Path.Combine(_folder, appId, crashId)).FullName;
            var line = new StringBuilder(appId + " " + crashId);
            foreach (var part in parts)
            {
                var name = Unquote(part.Headers.ContentDisposition.Name);
                var fileName = Unquote(part.Headers.ContentDisposition.FileName) ?? name + ".txt";
                var bytes = await part.ReadAsByteArrayAsync();
                File.WriteAllBytes(Path.Combine(crashFolder, Path.GetFileName(fileName)), bytes);
                line.Append(" " + name + ":" + bytes.Length);
            }

            Console.WriteLine(line);
            Answer(response, 201, new { id = crashId });
        }

        private async Task SaveLogs(HttpListenerRequest request, HttpListenerResponse response)
        {
            var appSecret = request.Headers["app-secret"];
            // This stub only checks that both headers are present and makes a folder for any app
            // secret it receives. The App Center ingestion service instead rejects a secret that
            // belongs to no registered app, and in the same way the upload path here accepts any
            // appId.
            if (string.IsNullOrEmpty(appSecret) || string.IsNullOrEmpty(request.Headers["install-id"]))
            {
                Answer(response, 401, new { message = "The app-secret and install-id headers are required." });
                return;
            }

            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = await reader.ReadToEndAsync();

            JArray logs;
            try
            {
                logs = JObject.Parse(body)["logs"] as JArray;
            }
            catch (JsonException)
            {
                logs = null;
            }
            if (logs == null)
            {
                Answer(response, 400, new { message = "The body is not JSON with a logs array." });
                return;
            }

            var correlationId = Guid.NewGuid().ToString();
            var appFolder = Directory.CreateDirectory(Path.Combine(_folder, appSecret)).FullName;
            File.WriteAllText(Path.Combine(appFolder, correlationId + ".json"), body);
            var line = new StringBuilder(correlationId);
            foreach (var log in logs)
            {
                line.Append(" " + log["type"] + ":" + log["id"]);
                if (log["errorId"] != null)
                    line.Append(" errorId:" + log["errorId"] + " fileName:" + log["fileName"]);
            }

            Console.WriteLine(line);
            Answer(response, 200, new
            {
                status = "Success",
                validDiagnosticsIds = logs.Select(log => (string)log["id"]),
                throttledDiagnosticsIds = new string[0],
                correlationId
            });
        }

        private static string Unquote(string value)
        {
            return value == null ? null : value.Trim('"');
        }

        private static void Answer(HttpListenerResponse response, int status, object body)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
