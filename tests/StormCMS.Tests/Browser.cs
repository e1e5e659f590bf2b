using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace StormCMS.Tests
{
    /// <summary>
    /// A visitor's browser on the site that scripts/test.sh runs on its own database: cookies kept,
    /// redirects not followed.
    /// </summary>
    public class Browser : IDisposable
    {
        public static readonly string Root = Environment.GetEnvironmentVariable("STORMCMS_TEST_SITE") ?? "http://127.0.0.1:8090";
        readonly HttpClient client;
        public HttpStatusCode Status;
        public string Location;

        public Browser()
        {
            client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false });
            client.Timeout = TimeSpan.FromMinutes(3);
        }

        /// <summary>A path of the site, or an absolute address (another server the site sends the browser to).</summary>
        public string Get(string path)
        {
            return read(client.GetAsync(url(path)).Result);
        }

        public byte[] GetBytes(string path)
        {
            HttpResponseMessage response = client.GetAsync(Root + path).Result;
            Status = response.StatusCode;
            return response.Content.ReadAsByteArrayAsync().Result;
        }

        public string Post(string path, IDictionary<string, string> form)
        {
            return read(client.PostAsync(url(path), new FormUrlEncodedContent(form)).Result);
        }

        /// <summary>Posts the form with a file, as a form with enctype multipart/form-data does.</summary>
        public string PostFile(string path, IDictionary<string, string> form, string field, string fileName, byte[] file)
        {
            MultipartFormDataContent content = new MultipartFormDataContent();
            foreach (KeyValuePair<string, string> f in form)
                content.Add(new StringContent(f.Value), f.Key);
            content.Add(new ByteArrayContent(file), field, fileName);
            return read(client.PostAsync(Root + path, content).Result);
        }

        static string url(string path)
        {
            return path.StartsWith("http://") ? path : Root + path;
        }

        string read(HttpResponseMessage response)
        {
            Status = response.StatusCode;
            Location = response.Headers.Location == null ? null : response.Headers.Location.ToString();
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>What the browser posts from a page: its form's hidden fields (view state, the anti-spam
        /// stamp) with the given name/value pairs set.</summary>
        public static Dictionary<string, string> Form(string html, params string[] fields)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(html, "<input [^>]*type=\"hidden\"[^>]*>"))
                form[Regex.Match(m.Value, "name=\"([^\"]*)\"").Groups[1].Value] = WebUtility.HtmlDecode(Regex.Match(m.Value, "value=\"([^\"]*)\"").Groups[1].Value);
            for (int i = 0; i + 1 < fields.Length; i += 2)
                form[fields[i]] = fields[i + 1];
            return form;
        }

        /// <summary>What the browser posts when a control of the page calls __doPostBack(target, argument).</summary>
        public static Dictionary<string, string> PostBack(string html, string target, string argument, params string[] fields)
        {
            Dictionary<string, string> form = Form(html, fields);
            form["__EVENTTARGET"] = target;
            form["__EVENTARGUMENT"] = argument;
            return form;
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
