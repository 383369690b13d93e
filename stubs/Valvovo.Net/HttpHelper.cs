// Stand-in for Valvovo.Net.Http of the maker's Valvovo.Net library, which can't be had:
// a multipart/form-data POST through System.Net.Http, with only the members CalteNor calls.
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Valvovo.Net.Http
{
    /// <summary>
    /// A plain form field.
    /// </summary>
    public class FormItem
    {
        public FormItem(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }

        internal virtual void AddTo(MultipartFormDataContent form)
        {
            form.Add(new StringContent(Value), Name);
        }
    }

    /// <summary>
    /// A file part with its file name and content type.
    /// </summary>
    public class FormFile : FormItem
    {
        private readonly HttpContent _content;

        public FormFile(string name, string fileName, string content, string contentType)
            : this(name, fileName, new StringContent(content), contentType)
        {
        }

        public FormFile(string name, string fileName, byte[] content, string contentType)
            : this(name, fileName, new ByteArrayContent(content), contentType)
        {
        }

        private FormFile(string name, string fileName, HttpContent content, string contentType)
            : base(name, null)
        {
            FileName = fileName;
            _content = content;
            _content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        }

        public string FileName { get; private set; }

        internal override void AddTo(MultipartFormDataContent form)
        {
            form.Add(_content, Name, FileName);
        }
    }

    public static class HttpHelper
    {
        public static void Post(string url, params FormItem[] items)
        {
            PostAsync(url, items).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Posts the items as multipart/form-data; a status that is not success throws.
        /// </summary>
        public static async Task PostAsync(string url, params FormItem[] items)
        {
            using (var client = new HttpClient())
            using (var form = new MultipartFormDataContent())
            {
                foreach (var item in items)
                    item.AddTo(form);

                using (var response = await client.PostAsync(url, form).ConfigureAwait(false))
                    response.EnsureSuccessStatusCode();
            }
        }
    }
}
