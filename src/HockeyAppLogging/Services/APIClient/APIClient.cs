/*
 * Generic JSON-over-HTTP client: it serializes an input object and sends it with the given
 * headers, using an HTTP method chosen from DataAction. It then deserializes the response body
 * into the result type. Failures never throw: they set ResponseStatus to InternalServerError,
 * record ErrorMessage and return default(TResult). Callers read both properties from the same
 * instance after awaiting.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace CalteNor.APIClient
{

    /// <summary>
    /// Maps to the HTTP method: Create to POST, Update to PUT, Delete to DELETE, Get to GET.
    /// </summary>
    public enum DataAction
    {
        Create,
        Update,
        Delete,
        Get
    }

    public class APIClient<TInput, TResult>
    {
        public string ErrorMessage { get; private set; }
        public HttpStatusCode ResponseStatus { get; private set; }
        public async Task<TResult> SendData(TInput data, string resourceUrl, NameValueCollection headerValues, DataAction action = DataAction.Create)
        {
            TResult restResponse = default(TResult);
            string serverContent = string.Empty;
            HttpJsonContent content = null;

            try
            {
                // A null input sends no body.
                if (data != null)
                    content = new HttpJsonContent(JsonConvert.SerializeObject(data));

                using (var httpclient = new HttpClient())
                {
                    using (var httpRequest = new HttpRequestMessage())
                    {
                        httpRequest.RequestUri = new Uri(resourceUrl);
                        // These ServicePointManager settings are static, so they apply to the
                        // whole process, not only to this request.
                        System.Net.ServicePointManager.Expect100Continue = true;
                        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                        //Add values to the request header
                        if (headerValues != null && headerValues.Count > 0)
                        {
                            // Headers.Add validates names and throws for content headers such as
                            // Content-Type, which then ends in the catch.
                            foreach (string key in headerValues.AllKeys)
                                httpRequest.Headers.Add(key, headerValues[key]);
                        }

                        switch (action)
                        {
                            case DataAction.Update:
                                httpRequest.Method = HttpMethod.Put;
                                break;
                            case DataAction.Delete:
                                httpRequest.Method = HttpMethod.Delete;
                                break;
                            case DataAction.Create:
                                httpRequest.Method = HttpMethod.Post;
                                break;
                            // DataAction.Get lands here.
                            default:
                                httpRequest.Method = HttpMethod.Get;
                                break;
                        }

                        if (content != null)
                            httpRequest.Content = content;

                        using (var httpResponse = await httpclient.SendAsync(httpRequest))
                        {
                            serverContent = await httpResponse.Content.ReadAsStringAsync();
                            ResponseStatus = httpResponse.StatusCode;
                            // The body is deserialized whatever the status; if it is not valid
                            // JSON the exception reaches the catch, which replaces the status
                            // already read with InternalServerError.
                            restResponse = JsonConvert.DeserializeObject<TResult>(serverContent);
                        }
                    }
                }
            }
            catch (Exception clientException)
            {
                ResponseStatus = System.Net.HttpStatusCode.InternalServerError;
                ErrorMessage = clientException.Message;
            }

            return restResponse;
        }
    }

    /// <summary>
    /// StringContent that labels its body as application/json.
    /// </summary>
    public class HttpJsonContent : StringContent
    {
        const string JSON_CONTENT_TYPE = "application/json";

        public HttpJsonContent(string content)
            : base(content)
        {
            // Replaces the base text/plain header; the new value carries no charset parameter.
            Headers.ContentType = new MediaTypeHeaderValue(JSON_CONTENT_TYPE);
        }

        public HttpJsonContent(string content, Encoding encoding)
            : base(content, encoding)
        {
            Headers.ContentType = new MediaTypeHeaderValue(JSON_CONTENT_TYPE);
        }

        public HttpJsonContent(string content, Encoding encoding, string mediaType)
            : base(content, encoding, mediaType)
        {
            // Overrides whatever mediaType was passed, so the header is always application/json.
            Headers.ContentType = new MediaTypeHeaderValue(JSON_CONTENT_TYPE);
        }
    }

}
