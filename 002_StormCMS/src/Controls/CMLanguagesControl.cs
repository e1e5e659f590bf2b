/*
 * Renders a language switcher with one item template per language, each carrying a URL for the
 * same page in that language. The list comes from the semicolon-separated Languages property. When
 * that is empty, it comes from the lowercased subfolder names under /content/, skipping names
 * ending in svn. Each item gets its language, the list count, a zero-based index, the HTML-encoded
 * URL, and whether it equals StormCMSSystem.Language ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using StormCMS;
using DynamicObjects;
using System.Web.UI.HtmlControls;
using System.IO;

namespace StormCMS.Controls
{
    public class CMLanguagesControl : ModuleControl
    {
        public string Languages
        {
            get { return languages; }
            set { languages = value; }
        }

        public string DefaultUrlFormat
        {
            get { return defaultUrlFormat; }
            set { defaultUrlFormat = value; }
        }

        /// <summary>
        /// Used when the current URL has no /&lt;current language&gt;/ segment. {0} becomes the
        /// target language, for example /en/index.html.
        /// </summary>
        string defaultUrlFormat = "/{0}/index.html";
        string languages = "";

        public CMLanguagesControl()
            : base()
        {
            this.redirectUrl = "/";
            defaultItemTemplate = getDefaultResourceTemplate("LanguagesItem.html");
        }

        protected override string getDefaultTemplate(DObject obj)
        {
            return getDefaultResourceTemplate("Languages.html");
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void createControl()
        {
            string itemsId = "langItems";
            List<string> languages = new List<string>();
            if (string.IsNullOrEmpty(this.languages))
            {
                foreach (DirectoryInfo di in new DirectoryInfo(this.Server.MapPath("/content/")).GetDirectories())
                {
                    if (!di.Name.ToLower().EndsWith("svn")) { languages.Add(di.Name.ToLower()); }
                }
            }
            else
            {
                foreach (string lang in this.languages.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                {
                    languages.Add(lang);
                }
            }

            Control mainControl = createMainTemplateControl(null, ref itemsId, new string[] { "languages" }, new object[] { languages });
            if (mainControl != null)
            {
                this.Controls.Add(mainControl);

                Control itemsControl = StormCMSSystem.FindControlFullRecursive(mainControl, itemsId);

                int i = 0;
                // create subobjects
                if (itemsControl != null)
                {
                    itemsId = "";
                    foreach (string language in languages)
                    {
                        // The current URL is lowercased and every /<current language>/ segment is
                        // swapped. With current language cs, /cs/about.html becomes /en/about.html
                        // for en.
                        string url = UrlHelper.OriginalUrl.ToLower();
                        if (url.Contains("/" + StormCMSSystem.Language + "/"))
                        {
                            url = url.Replace("/" + StormCMSSystem.Language + "/", "/" + language + "/");
                        }
                        else
                        {
                            url = string.Format(this.defaultUrlFormat, language);
                        }

                        itemsControl.Controls.Add(createTemplateControl(this.getTemplateContent(itemTemplate, this.defaultItemTemplate, itemTemplateFile), null, ref itemsId, new string[] { "language", "count", "index", "url", "selected" }, new object[] { language, languages.Count, i, HttpUtility.HtmlEncode(url), language.ToLower() == StormCMSSystem.Language.ToLower() }));
                        i += 1;
                    }
                }
            }
        }
    }
}
