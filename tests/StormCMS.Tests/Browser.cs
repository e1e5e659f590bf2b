using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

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

        public string Get(string path)
        {
            return read(client.GetAsync(Root + path).Result);
        }

        public string Post(string path, IDictionary<string, string> form)
        {
            return read(client.PostAsync(Root + path, new FormUrlEncodedContent(form)).Result);
        }

        string read(HttpResponseMessage response)
        {
            Status = response.StatusCode;
            Location = response.Headers.Location == null ? null : response.Headers.Location.ToString();
            return response.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
