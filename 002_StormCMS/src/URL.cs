using System;
using System.Collections.Specialized;
using System.Text;

namespace StormCMS
{
    /// <summary>
    /// An URL split into its base (scheme, host and path), query parameters and fragment, and built
    /// back. Parameter values are kept as written in the URL: nothing is decoded when parsing and
    /// nothing encoded when building, so a caller that sets a value encodes it itself. Parameter
    /// names are compared without regard to case, as ASP.NET does.
    /// </summary>
    public class URL
    {
        private string baseUrl = "";
        private string fragment = "";
        private readonly NameValueCollection query = new NameValueCollection();

        public URL(string url)
        {
            if (url == null) url = "";
            int hash = url.IndexOf('#');
            if (hash >= 0)
            {
                fragment = url.Substring(hash);
                url = url.Substring(0, hash);
            }
            int q = url.IndexOf('?');
            if (q >= 0)
            {
                parseQuery(url.Substring(q + 1), query);
                url = url.Substring(0, q);
            }
            baseUrl = url;
        }

        /// <summary>The query parameters, by name.</summary>
        public NameValueCollection Query
        {
            get { return query; }
        }

        /// <summary>The URL without its query and fragment.</summary>
        public string BaseUrl
        {
            get { return baseUrl; }
        }

        /// <summary>Scheme, host and port with a closing slash ("http://host/"); "/" for a relative URL.</summary>
        public string RootURL
        {
            get
            {
                int scheme = baseUrl.IndexOf("://");
                if (scheme < 0) return "/";
                int path = baseUrl.IndexOf('/', scheme + 3);
                return (path < 0 ? baseUrl : baseUrl.Substring(0, path)) + "/";
            }
        }

        /// <summary>The whole URL built from its parts.</summary>
        public string FullURL
        {
            get
            {
                StringBuilder sb = new StringBuilder(baseUrl);
                string q = buildQuery(query);
                if (q != "") sb.Append('?').Append(q);
                sb.Append(fragment);
                return sb.ToString();
            }
        }

        public override string ToString()
        {
            return FullURL;
        }

        /// <summary>
        /// Returns this URL with the keys in removeKeys removed and then the parameters of change
        /// ("a=1&amp;b=2") set, replacing those of the same name; this instance stays unchanged.
        /// </summary>
        public string ChangeQuery(string change, params string[] removeKeys)
        {
            URL url = new URL(FullURL);
            if (removeKeys != null)
                foreach (string key in removeKeys)
                    if (!string.IsNullOrEmpty(key)) url.query.Remove(key);
            NameValueCollection changes = new NameValueCollection();
            parseQuery(change, changes);
            foreach (string key in changes.AllKeys)
                url.query[key] = changes[key];
            return url.FullURL;
        }

        /// <summary>
        /// Returns url with the keys in removeKeys removed and then the parameters of change
        /// ("a=1&amp;b=2") set, replacing those of the same name.
        /// </summary>
        public static string ChangeQuery(string url, string change, params string[] removeKeys)
        {
            return new URL(url).ChangeQuery(change, removeKeys);
        }

        private static void parseQuery(string q, NameValueCollection dst)
        {
            if (string.IsNullOrEmpty(q)) return;
            foreach (string item in q.Split('&'))
            {
                if (item == "") continue;
                int eq = item.IndexOf('=');
                if (eq < 0) dst.Add(item, null);
                else dst.Add(item.Substring(0, eq), item.Substring(eq + 1));
            }
        }

        private static string buildQuery(NameValueCollection q)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string key in q.AllKeys)
            {
                string[] values = q.GetValues(key);
                if (values == null) values = new string[] { null };
                foreach (string value in values)
                {
                    if (sb.Length > 0) sb.Append('&');
                    sb.Append(key);
                    if (value != null) sb.Append('=').Append(value);
                }
            }
            return sb.ToString();
        }
    }
}
