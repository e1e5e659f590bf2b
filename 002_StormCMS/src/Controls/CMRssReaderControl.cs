/*
 * Renders items from RSS feeds through an item template. Feed URLs come from inner FeedDefinitions
 * markup and from the semicolon-separated FeedUrls. With UseAjax, the first render only adds an
 * Anthem panel and a startup script that calls RssAjax after document ready, so the feeds load in
 * a callback. Otherwise they load inside createControl.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Xml;
using DynamicObjects;
using StormCMS.Core;

namespace StormCMS.Controls
{
    /// <summary>
    /// One feed address; instances are created from inner markup or from FeedUrls.
    /// </summary>
    public class RssFeedDefinition
    {
        public string Url;
    }

    /// <summary>
    /// Makes child elements in the markup populate the FeedDefinitions list.
    /// </summary>
    [ParseChildren(true, "FeedDefinitions")]
    [PersistChildren(false)]
    public class CMRssReaderControl : ModuleControl
    {
        private int pageSize = 20;
        /// <summary>
        /// Number of news items to show per page.
        /// </summary>
        public int PageSize
        {
            get { return pageSize; }
            set { pageSize = value; }
        }

        private DateTime dateLimit = DateTime.MinValue;
        public DateTime DateLimit
        {
            get { return dateLimit; }
            set { dateLimit = value; }
        }

        private bool useAjax = true;
        public bool UseAjax
        {
            get { return useAjax; }
            set { useAjax = value; }
        }

        private bool useDates;
        public bool UseDates
        {
            get { return useDates; }
            set { useDates = value; }
        }

        private List<RssFeedDefinition> feedDefinitions = new List<RssFeedDefinition>();
        [PersistenceMode(PersistenceMode.InnerDefaultProperty)]
        public List<RssFeedDefinition> FeedDefinitions
        {
            get { return feedDefinitions; }
            set { feedDefinitions = value; }
        }

        private string feedUrls = "";
        public string FeedUrls
        {
            get { return feedUrls; }
            set { feedUrls = value; }
        }


        public CMRssReaderControl()
        {
            defaultItemTemplate = getDefaultResourceTemplate("RssReaderItem.html");
        }

        protected override string getDefaultTemplate(DObject obj)
        {
            return @"<div class=""rssReader"" runat=""server"">{Items}</div>";
        }

        /// <summary>
        /// Appends to feedDefinitions, so calling it again adds the same URLs a second time. Then
        /// loads each feed and renders its items, at most PageSize in all, through the item
        /// template into the owner.
        /// </summary>
        private void createFeeds(Control owner)
        {
            if (!string.IsNullOrEmpty(FeedUrls))
            {
                foreach (string uri in FeedUrls.Split(';'))
                {
                    feedDefinitions.Add(new RssFeedDefinition() { Url = uri });
                }
            }

            string itemsId = "rssItems";
            Control control = createMainTemplateControl(null, ref itemsId);
            owner.Controls.Add(control);
            Control items = StormCMSSystem.FindControlFullRecursive(control, itemsId);
            int count = 0;
            foreach (RssFeedDefinition feed in feedDefinitions)
            {
                XmlDocument doc = new XmlDocument();
                // XmlDocument.Load fetches the URL; a failed request or invalid XML throws out of
                // createFeeds.
                doc.Load(feed.Url);
                // "//item" matches item elements at any depth in the feed.
                foreach (XmlElement item in doc.SelectNodes("//item"))
                {
                    // The counter spans all feeds: with PageSize 20, the 21st item returns at once
                    // and skips the remaining feeds.
                    if (count++ >= pageSize) return;
                    // A missing child element yields ""; text is HTML-encoded before it reaches
                    // the template.
                    Func<string, string> text = name => item[name] == null ? "" : HttpUtility.HtmlEncode(item[name].InnerText);
                    // pubDate is parsed with the invariant culture only when UseDates is set;
                    // otherwise Date is "".
                    object date = useDates && item["pubDate"] != null ? (object)DateTime.Parse(item["pubDate"].InnerText, CultureInfo.InvariantCulture) : "";
                    string id = "";
                    items.Controls.Add(createTemplateControl(getItemTemplate(), null, ref id, new string[] { "Title", "Link", "Description", "Date" },
                        new object[] { text("title"), text("link"), text("description"), date }));
                }
            }
        }

        protected override void createControl()
        {
            if (useAjax)
            {
                // Registration lets the Anthem callback reach the RssAjax method.
                Anthem.Manager.Register(this);
                ajaxPanel = new Anthem.Panel();
                this.Controls.Add(ajaxPanel);

                // The script key includes ClientID, so each instance on a page registers its own
                // call.
                this.Page.ClientScript.RegisterStartupScript(this.GetType(), "RssAjax" + this.ClientID, string.Format(@"<script type=""text/javascript"">$(document).ready(function () {{ setTimeout(function() {{ Anthem_InvokeControlMethod('{0}','RssAjax',[]); }}, 1); }}); </script>", this.ClientID));
            }
            else
            {                
                createFeeds(this);
            }                   
        }

        /// <summary>
        /// Set only in Ajax mode, where RssAjax renders into it.
        /// </summary>
        Anthem.Panel ajaxPanel;

        /// <summary>
        /// Ajax method to load news from URL
        /// </summary>
        [Anthem.Method]
        public void RssAjax()
        {
            createFeeds(ajaxPanel);            
            // Sends the panel's new content back with the callback response.
            ajaxPanel.UpdateAfterCallBack = true;
        }

    }
}
