using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using EvnoTia;
using DynamicObjects;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace StormCMS
{
    /// <summary>
    /// Stats. Webove rozhrani pro nahled do statistik.
    /// </summary>
    public class Stats_aspx : StormCMSPage
    {
        public Stats_aspx()
        {

        }

        /// <summary>
        /// Posle POST request na URL a vrati odpoved
        /// </summary>
        /// <param name="url">URL adresa</param>
        /// <param name="post">POST request</param>
        public static string RecieveUrl(string url, string post)
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.ContentType = "text/html; charset=utf-8";
            request.Method = "POST";
            // UrlEncode output is ASCII, so the character count equals the byte count sent.
            request.ContentLength = post.Length;

            // write the form values into the request message
            using (StreamWriter requestWriter = new StreamWriter(request.GetRequestStream()))
            {
                requestWriter.Write(post);
            }
            using (StreamReader requestReader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
            {
                return requestReader.ReadToEnd();
            }
        }

        /// <summary>
        /// Prida kolekci jedne do jine.
        /// </summary>
        /// <param name="src">Zdrojova kolekce.</param>
        /// <param name="dst">Cilova kolekce.</param>
        public static void AddToCollection(NameValueCollection src, NameValueCollection dst)
        {
            // Keys already in dst are overwritten. The indexer joins a key's multiple values with
            // commas.
            foreach (string key in src.AllKeys)
                dst[key] = src[key];
        }


        PlaceHolder templatePlaceHolder;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            templatePlaceHolder = (PlaceHolder)StormCMSSystem.FindControlRecursive(this, "templatePlaceHolder");

            //remove testing domain part for local testing
            string config = Request.Url.Host.ToLower();
            if (config.Contains(":"))
                config = config.Substring(0, config.IndexOf(":"));
            if (config.StartsWith("www."))
                config = config.Substring(4);
            if (config.Contains(".devhost."))
                config = config.Replace(".devhost.", ".");

            // collect parameters
            NameValueCollection parameters = new NameValueCollection();
            AddToCollection(new URL(Request.Url.ToString()).Query, parameters);
            string awserver = System.Web.Configuration.WebConfigurationManager.AppSettings["AWStatsUrl"] ?? "http://stats.webhost.example/cgi-bin/awstats.pl";
            // Form values are added after the query string, so they win on equal keys. config and
            // framename are set afterwards and so override both.
            AddToCollection(Request.Form, parameters);

            // parameters
            parameters["config"] = config;
            parameters["framename"] = "mainright";

            // create post query
            string post = "";
            // Keys starting with "_" are left out. Each pair is prepended, which reverses the
            // order, and the leading "&" is removed below. config is always present, so post is
            // never empty.
            foreach (string key in parameters)
                if (!key.StartsWith("_"))
                    post = string.Format("{2}&{0}={1}", HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(parameters[key]), post);


            // collect server results
            string res = RecieveUrl(awserver, post.Substring(1));

            // find good content
            Regex reg = new Regex("(<body[^>]*>[\\u0000-\\uFFFF]+?</body>)");
            res = reg.Match(res).Result("$0");

            // resolve relative urls
            res = res.Replace("awstats.pl", "stats.aspx").Replace("/icon/", "/admin/awstats/icon/").Replace("target=\"mainright\"", "");

            //add div
            res = string.Format("<div class=\"awstats\">{0}</div>", res);

            // add literal to the template
            templatePlaceHolder.Controls.Add(new LiteralControl(res));

        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

    }
}
