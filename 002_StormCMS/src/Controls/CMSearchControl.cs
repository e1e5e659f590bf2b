/*
 * Provides a search box that posts back and redirects to a URL carrying the search text in a query
 * parameter. CMSearchContent describes one search source, and CMSearchResult holds one hit.
 * Results order by Priority, highest first, then by Index. A result can load its DObject lazily
 * from ObjectName and ObjectId.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using EvnoTia;
using StormCMS;
using StormCMS.Core;
using DynamicObjects;


namespace StormCMS.Controls
{
    /// <summary>
    /// cms:CMSearchControl
    /// Search control
    /// </summary>
    public class CMSearchControl : ModuleControl, IPostBackEventHandler
    {
        #region Public property
        /// <summary>
        /// Read through the Request indexer, so the value may come from the query string or the
        /// form; it is "" when absent, never null.
        /// </summary>
        public string SearchString { get { return (Page.Request[searchParamName] != null) ? Page.Request[searchParamName] : ""; } }

        private string buttonText = "Hledat";
        public string ButtonText { get { return buttonText; } set { buttonText = value; } }
        private string searchParamName = "searchstring";
        public string SearchParamName { get { return searchParamName; } set { searchParamName = value; } }

        #endregion



        #region Constructors
        public CMSearchControl()
        {
        } //constructor
        #endregion



        #region Private methods

        HtmlInputText input;

        /// <summary>
        /// Built on every load so the button's Click handler is attached before ASP.NET raises
        /// postback events, which run after Load.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);            

            this.Controls.Add(new LiteralControl("<!-- CMSearchControl -->"));

            this.Controls.Add(new LiteralControl("<div class=\"search\">"));

            Panel bp = new Panel();
            this.Controls.Add(bp);            
            input = new HtmlInputText();
            this.input.Attributes["class"] = "search-input";            
            // Changing the text posts back with the argument "search", which RaisePostBackEvent
            // routes to search_Click.
            this.input.Attributes["onchange"] = this.Page.ClientScript.GetPostBackEventReference(this, "search");
            // Prefilled with the current search text.
            input.Value = SearchString;
            bp.Controls.Add(input);
            Button b = new Button();
            b.ID = "searchButton";
            b.CssClass = "search-button";
            b.Text = buttonText;
            b.Click += new EventHandler(search_Click);
            bp.Controls.Add(b);
            // Pressing Enter inside the panel clicks this button.
            bp.DefaultButton = b.ID;

            this.Controls.Add(new LiteralControl("</div>"));            
        } //onload

        /// <summary>
        /// zpracovani hledaneho parametru
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void search_Click(object sender, EventArgs e)
        {
            // Empty input causes no redirect.
            if (string.IsNullOrEmpty(input.Value))
            {
                return;
            }
            // The value is URL-encoded, so "a b" becomes "searchstring=a+b" with the default
            // parameter name.
            string join = searchParamName + "=" + Page.Server.UrlEncode(input.Value);
            // A non-empty redirectUrl is formatted as a template and made absolute, then the
            // parameter is applied; otherwise the current URL's query is changed.
            if (redirectUrl != "")
            {
                Page.Response.Redirect(StormCMSSystem.ChangeUrl(StormCMSSystem.GetFullUrl(StormCMSSystem.FormatTemplate(this, redirectUrl), Page), join, false), false);
            }
            else
            {
                Page.Response.Redirect(URL.ChangeQuery(Page.Request.Url.ToString(), join), false);            
            }
        }

        public void RaisePostBackEvent(string eventArgument)
        {
            // Case-insensitive match; search_Click is called with null EventArgs.
            if (eventArgument.ToLower() == "search")
                search_Click(this, null);
        }

        #endregion
    }

    /// <summary>The source a CMSearchContent searches.</summary>
    public enum CMSearchContentType { Content, Article, Category, Catalog, Gallery, Files, GoogleSearch }

    public class CMSearchContent
    {
        public string TargetUrl = "";
        public string ModuleKey = "";
        public string SearchContext = "";
        public string TargetKey = "";
        public string TargetParameters = "";
        public string TargetUrlFormat = "";
        public string TemplateFile = "";

        public CMSearchContentType SearchType = CMSearchContentType.Content;

        /// <summary>
        /// Pole názvů sloupců, které budou načteny a zobrazeny ve template
        /// </summary>
        public string CustomFields = ""; 
        /// <summary>
        /// Pole názvů sloupců, které MUSÍ být vráceny, i když nebudou zobrazeny
        /// </summary>
        public string ForceFields = "";
        /// <summary>
        /// Filtr dat dle SQL definice
        /// např. (ph_attribute_id>0)
        /// </summary>
        public string DataFilter = "";

        internal string getTargetParam(string name)
        {
            // TargetParameters has the form "a=1;b=2", and empty segments are dropped.
            string[] cparams = TargetParameters.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach(string param in cparams) {
                string[] cp = param.Split('=');
                // Names compare case-insensitively: getTargetParam("B") gives "2"; with "a=x=y",
                // only "x" is returned.
                if (cp.Length>1 && cp[0].ToLower() == name.ToLower()) return cp[1];
            }
            return "";
        }
        
    }

    public class CMSearchResult : ToStringObject,IComparable
    {
        public int CompareTo(object obj)
        {
            // The argument must be a CMSearchResult, or the cast throws.
            CMSearchResult eobj = (CMSearchResult)obj;
            if (eobj.Priority == this.Priority)
            {
                return this.Index.CompareTo(eobj.Index);
            }
            // Higher Priority sorts first; at equal Priority the lower Index comes first, so (2,
            // 5) precedes (1, 0), and (1, 0) precedes (1, 3).
            return -this.Priority.CompareTo(eobj.Priority);
        }
        public int Index { get; set;}
        public string Title { get; set; }
        public string Content { get; set; }
        public string Url { get; set; }
        public string TemplateFile { get; set; }        
        public DObject Object { get; set; }
        public int Priority = 0;

        public string ObjectName { get; private set; }
        public int ObjectId { get; private set; }

        public CMSearchContent SearchContent { get; private set; }

        public event EventHandler OnObjectInit;

        public CMSearchResult(int index)
            : this()
        {
            this.Index = index;
        }
        
        public CMSearchResult()
        {            
            // Defaults keep the string properties non-null and mark the index as -1.
            this.Index = -1;
            this.Title = "";
            this.Content = "";
            this.Url = "";
            this.TemplateFile = "";            
        }
        
        public CMSearchResult(int index, string objectName, int objectId, CMSearchContent searchContent)
            : this()
        {
            this.Index = index;            
            this.ObjectName = objectName;
            this.ObjectId = objectId;
            this.SearchContent = searchContent;            
        }

        public CMSearchResult(int index, string title, string content, string url, DObject obj) : this()
        {
            this.Index = index;
            this.Title = title;
            this.Content = content;
            this.Url = url;
            this.Object = obj;
        }

        /// <summary>
        /// Loads Object from ObjectName and ObjectId only when it is not already set, and raises
        /// OnObjectInit only after such a load; once Object is set, later calls do nothing.
        /// </summary>
        public void Init()
        {
            if (Object == null)
            {
                Object = StormCMSSystem.Binder.GetObject(ObjectName, ObjectId);
                if (OnObjectInit != null)
                { 
                    OnObjectInit.Invoke(this,new EventArgs());                
                }
            }
        }
    }
}
