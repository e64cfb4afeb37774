/*
 * Posts form data over HTTP and returns the response body as text. Each public overload only
 * builds a body, either URL-encoded fields or a multipart body of string fields and byte-array
 * file parts, and passes it to Post. Post blocks on a new HttpClient for each call.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace Utils
{
    public class HttpHelper
    {
        public class Data
        {
            public string filename;
            public string contentType;
            public byte[] fileBytes;
        }

        /// <summary>
        /// 表单POST，返回响应内容
        /// </summary>
        public static string PostResponseString(string url, Dictionary<string, string> parm)
        {
            return Post(url, new FormUrlEncodedContent(parm));
        }

        /// <summary>
        /// multipart/form-data POST，每个文件以其键为名，返回响应内容
        /// </summary>
        public static string PostResponseString(string url, Dictionary<string, string> parm, Dictionary<string, Data> files)
        {
            MultipartFormDataContent content = new MultipartFormDataContent();
            foreach (KeyValuePair<string, string> p in parm)
            {
                content.Add(new StringContent(p.Value), p.Key);
            }
            foreach (KeyValuePair<string, Data> f in files)
            {
                ByteArrayContent part = new ByteArrayContent(f.Value.fileBytes);
                // The part's Content-Type is the caller's contentType string, added without header
                // validation.
                part.Headers.TryAddWithoutValidation("Content-Type", f.Value.contentType);
                content.Add(part, f.Key, f.Value.filename);
            }
            return Post(url, content);
        }

        private static string Post(string url, HttpContent content)
        {
            using (HttpClient client = new HttpClient())
            using (HttpResponseMessage response = client.PostAsync(url, content).Result)
            {
                // Any non-success status throws HttpRequestException, so an error response's body
                // is never returned.
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().Result;
            }
        }
    }
}
