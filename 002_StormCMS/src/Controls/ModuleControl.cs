/*
 * Base web control for CMS modules: it turns text templates into ASP.NET control trees filled from
 * DObject data, and adds edit menus, paging links, SEO metadata, partial updates and client
 * callbacks. During OnInit it can set up a ScriptManager and callback script, then calls the
 * overridable createControl, which by default parses the main template; RecreateControl rebuilds
 * the same tree later. Template text comes from a file, an inline ITemplate or a default, passes
 * through NVelocity and field formatting, and is parsed with ParseControl. The parsed template
 * carries placeholders that createEditMenu and createItemEdit later find through a shared
 * per-request id suffix. Subclasses build queries through getSelect from the Data* properties and
 * hand an object to SetSeo before OnLoad, which writes the page title and meta tags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using DynamicObjects;
using EvnoTia;
using StormCMS.Controls;

namespace StormCMS.Controls {
    /// <summary>
    /// Configuration arrives as control properties (filters, templates, edit-menu texts, SEO
    /// values). The ICallbackEventHandler implementation lets a page script reach
    /// RaiseCallbackEvent and read GetCallbackResult without a postback.
    /// </summary>
    public class ModuleControl : ViewStateAttributeControl, ICallbackEventHandler {
        /// <summary>
        /// When true, OnInit calls createControl itself; when false the tree is built only when
        /// some other code calls createControl or RecreateControl.
        /// </summary>
        protected bool createControlOnInit = true;

        /// <summary>
        /// Pokud je nastaveno na true, pak je na DObject nastaven Ondemmand na true.
        /// </summary>
        public bool MemmoryOptimize {
            get { return memmoryOptimize; }
            set { memmoryOptimize = value; }
        }


        public bool CreateControlOnInit {
            get { return createControlOnInit; }
            set { createControlOnInit = value; }
        }


        protected ITemplate template;
        protected ITemplate itemTemplate;
        private string itemTemplateContent; //to allow overriding retrival of template from file
        /// <summary>
        /// Explicitly assigned binder; while null, the Binder property falls back to the named
        /// binder or the global one.
        /// </summary>
        private StormDBDataBinder binder;
        /// <summary>
        /// Semicolon-separated names read by checkField; an empty string lets every field pass.
        /// </summary>
        protected string fields = "";
        protected string captions = "";
        protected string detailCaption = "";
        protected string templateFile = "";
        protected string itemTemplateFile = "";
        /// <summary>
        /// Returned by getItemTemplate when neither itemTemplateFile nor the itemTemplate yields
        /// any text.
        /// </summary>
        protected string defaultItemTemplate = "";
        /// <summary>
        /// When above zero, getSelect limits the query to this many rows through Top; zero or less
        /// means no limit.
        /// </summary>
        protected int dataCount;
        //konfigurace k touteditoru
        protected bool allowEditMenu = true;
        protected bool allowEditItem = true;
        protected string editMenuTitle = "";
        protected string editMenuAddTitle = "";
        protected string editMenuItemTitle = "";
        /// <summary>
        /// Tag name of the hidden container that createItemEdit builds around its item links.
        /// </summary>
        protected string editItemTagName = "div";
        /// <summary>
        /// Default values handed to getDetailHref for new objects (id "-1") when the caller
        /// supplies none.
        /// </summary>
        protected string newValues = "";
        /// <summary>
        /// Read by optimizeMemory: when true, listings fetch only ids by raw SQL and load each
        /// object separately instead of enumerating dataSel.Objects.
        /// </summary>
        protected bool memmoryOptimize = true;

        /// <summary>
        /// Checked by HideParent; while false that method does nothing.
        /// </summary>
        protected bool hideParentOnBlank;
        protected string adminTemplateFile = "";
        private bool setPageSeo;
        /// <summary>
        /// Object stored by setSEO and consumed in OnLoad to build the title and meta tags; null
        /// means OnLoad leaves them alone.
        /// </summary>
        private DObject seoOnLoad;

        /// <summary>
        /// Key into StormSystem.Binders used by the Binder property and passed on by getDetailHref;
        /// a name missing from the dictionary falls back to the global binder.
        /// </summary>
        private string binderName = string.Empty;

        /// <summary>
        /// Editor definitions found in the template last passed through createTemplateControl; each
        /// call overwrites it, so it reflects only the most recent template.
        /// </summary>
        protected List<EditorDefinition> fieldEdits;

        protected string redirectUrl = "";
        /// <summary>
        /// Where-clause text for getSelect; when DataParameters is set, the parsed parameters are
        /// passed along with it.
        /// </summary>
        protected string dataFilter = "";
        protected string dataSort = "";
        protected string dataSql = "";
        protected string dataJoin = "";
        protected string dataLeftJoin = "";
        /// <summary>
        /// Semicolon list of name=value pairs, each split at its first '=' into a SelectParam; an
        /// entry without '=' makes getSelect throw.
        /// </summary>
        protected string dataParameters = "";
        /// <summary>
        /// Semicolon list of name=value pairs that createTemplateControl adds to the template
        /// formats unless the name is already present.
        /// </summary>
        protected string formatParameters = "";
        protected string clearCacheKeys = "";
        /// <summary>
        /// Backing field for both SeoTitle and PageTitle, so setting either one changes the other.
        /// </summary>
        private string pageTitle = "";
        private string seoDescription = "";
        private string seoKeywords = "";
        /// <summary>
        /// {0} receives the title or description and {1} the one-based page number; OnLoad applies
        /// it when the paging parameter is present and not "0".
        /// </summary>
        private string seoAddPage = "{0} - strana {1}";
        /// <summary>
        /// Query-string name read in OnLoad for the current page and written into the links that
        /// createPages builds.
        /// </summary>
        private string pageParamName = "page";

        private bool allowPartialUpdate;
        /// <summary>
        /// Set by addPartialUpdate so RecreateControl knows to wrap the rebuilt children in a panel
        /// again.
        /// </summary>
        private bool updatePanelAdded;
        private bool allowClientCallBack;
        /// <summary>
        /// Name of the page-script function that the code generated by addCallBack calls with the
        /// parsed JSON result; by default it is the type name plus "_callback".
        /// </summary>
        protected virtual string clientCallbackFunction { get { return this.GetType().Name + "_callback"; } }
        /// <summary>
        /// Carries the serialized result from RaiseCallbackEvent to GetCallbackResult; it keeps its
        /// earlier value when a callback returns null.
        /// </summary>
        private string clientCallBackResult = "";
        private int messageTimeout = 5000;

        private bool sqlCaching;
        private int antispamTimeout;

        private bool checkObjectsRights;

        private int defaultPage;

        /// <summary>
        /// Matches an ampersand not already followed by "amp;", for example the second ampersand in
        /// "a=1&amp;amp;b=2&amp;c=3".
        /// </summary>
        private Regex urlAmpRegex = new Regex("&(?!amp;)");

        /// <summary>
        /// Raised in OnLoad before the SEO values are applied; a handler that sets Cancel on the
        /// arguments leaves the title and meta tags untouched.
        /// </summary>
        public static event DObjectEvent OnSetSeo;

        /// <summary>
        /// Stránka, která se vykreslí, pokud nebylo zadáno SelectPath
        /// 
        /// </summary>
        public int DefaultPage {
            get { return defaultPage; }
            set { defaultPage = value; }
        }

        public bool CheckObjectsRights {
            get { return checkObjectsRights; }
            set { checkObjectsRights = value; }
        }

        public string DataParameters {
            get { return dataParameters; }
            set { dataParameters = value; }
        }

        public string DataLeftJoin {
            get { return dataLeftJoin; }
            set { dataLeftJoin = value; }
        }

        public string DataJoin {
            get { return dataJoin; }
            set { dataJoin = value; }
        }

        public int MessageTimeout {
            get { return messageTimeout; }
            set { messageTimeout = value; }
        }

        public bool SqlCaching {
            get { return sqlCaching; }
            set { sqlCaching = value; }
        }

        protected ScriptManager scriptManager {
            // ScriptManager.GetCurrent returns null when no manager is registered for the page.
            get { return ScriptManager.GetCurrent(Page); }
        }

        protected string editorLanguage {
            get {
                // Language of the signed-in user when there is one, otherwise the system default;
                // the constructor uses it to choose the edit caption.
                if (StormCMSSystem.LoggedUser != null) return StormCMSSystem.LoggedUser.Language;
                else return StormCMSSystem.DefaultLanguage;
            }
        }

        /// <summary>
        /// Minium time in seconds between calling commands
        /// </summary>
        public int AntispamTimeout {
            get { return antispamTimeout; }
            set { antispamTimeout = value; }
        }

        /// <summary>
        /// Direct client call back
        /// </summary>
        public bool AllowClientCallBack {
            get { return allowClientCallBack; }
            set { allowClientCallBack = value; }
        }

        /// <summary>
        /// If posible use partial update. Doesnt work in seo mode. It's seo or partial
        /// </summary>
        public bool AllowPartialUpdate {
            get { return allowPartialUpdate; }
            set { allowPartialUpdate = value; }
        }

        public string ClearCacheKeys {
            get { return clearCacheKeys; }
            set { clearCacheKeys = value; }
        }

        public string FormatParameters {
            get { return formatParameters; }
            set { formatParameters = value; }
        }

        protected string moduleKey = "";

        protected ISelect dataSelect;
        public ISelect Select {
            // The same select that Dispose releases when it implements IDisposable.
            get { return dataSelect; }
        }

        protected string editorPrefix = "dobjectPropertyEdit_";

        public string DataSql {
            get { return dataSql; }
            set { dataSql = value; }
        }

        /// <summary>
        /// Formát pro page + 1
        /// </summary>
        public string SeoAddPage {
            get { return this.seoAddPage; }
            set { this.seoAddPage = value; }
        }

        public string SeoTitle {
            get { return this.pageTitle; }
            set { this.pageTitle = value; }
        }

        public string SeoDescription {
            get { return this.seoDescription; }
            set { this.seoDescription = value; }
        }
        public string SeoKeywords {
            get { return this.seoKeywords; }
            set { this.seoKeywords = value; }
        }

        /// <summary>
        /// Zda se nastavi title, keywords a description v page container. Vice resi SeoTitle atd. SEO values v DObjectu
        /// DObject muze pouzit vlastnost SeoTitle, SeoKeywords a SeoDescription.
        /// </summary>
        public bool SetPageSeo {
            get { return setPageSeo; }
            set { setPageSeo = value; }
        }

        public string PageTitle {
            get { return this.pageTitle; }
            set { this.pageTitle = value; }
        }

        public bool HideParentOnBlank {
            get { return hideParentOnBlank; }
            set { hideParentOnBlank = value; }
        }

        public string DataFilter {
            get { return dataFilter; }
            set { dataFilter = value; }
        }

        public int DataCount {
            get { return dataCount; }
            set { dataCount = value; }
        }

        public string DataSort {
            get { return dataSort; }
            set { dataSort = value; }
        }
        public string RedirectUrl {
            get { return redirectUrl; }
            set { redirectUrl = value; }
        }

        /// <summary>
        /// Nejsou nastaveny, tak se použije modulekey
        /// </summary>
        public string PageParamName {
            get { return pageParamName; }
            set { pageParamName = value; }
        }

        /// <summary>
        /// Pokud není nastaveno, nastaví se na StormSystem. Pokud useDataSource
        /// </summary>
        public StormDBDataBinder Binder {
            get {
                // Resolution order: the explicitly assigned binder, then the binder registered
                // under BinderName, then StormSystem.Binder.
                if (binder != null) return binder;
                else if (!string.IsNullOrEmpty(binderName) && StormSystem.Binders.ContainsKey(binderName)) {
                    return StormSystem.Binders[binderName];
                }
                return StormSystem.Binder;
            }
            set { binder = value; }
        }

        /// <summary>
        /// Jméno binderu ze StormSystemu, který se má použít. Pokud není nastaveno, použije se EvnoTia.Page.Binder
        /// </summary>
        public string BinderName {
            get { return binderName; }
            set { binderName = value; }
        }

        public string AdminTemplateFile {
            get { return adminTemplateFile; }
            set { adminTemplateFile = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateContainer(typeof(TextTemplateContainer))]
        public ITemplate ItemTemplate {
            get {
                return itemTemplate;
            }
            set { itemTemplate = value; }
        }

        public string ItemTemplateFile {
            get { return itemTemplateFile; }
            set { itemTemplateFile = value; }
        }

        public string Captions {
            get { return captions; }
            set { captions = value; }
        }

        public string Fields {
            get { return fields; }
            set { fields = value; }
        }

        public string DetailCaption {
            get { return detailCaption; }
            set { detailCaption = value; }
        }

        /// <summary>
        /// Pro odlišné použití stejného modulu
        /// </summary>
        public string ModuleKey {
            get { return moduleKey; }
            set { moduleKey = value; }
        }

        public string TemplateFile {
            get { return templateFile; }
            set { templateFile = value; }
        }

        [TemplateContainer(typeof(TextTemplateContainer))]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate Template {
            get {
                return template;
            }
            set { template = value; }
        }

        public bool AllowEditMenu {
            get { return allowEditMenu; }
            set { allowEditMenu = value; }
        }

        public bool AllowEditItem {
            get { return allowEditItem; }
            set { allowEditItem = value; }
        }
        public string EditMenuAddTitle {
            get { return editMenuAddTitle; }
            set { editMenuAddTitle = value; }
        }
        public string EditMenuTitle {
            get { return editMenuTitle; }
            set { editMenuTitle = value; }
        }
        public string EditMenuItemTitle {
            get { return editMenuItemTitle; }
            set { editMenuItemTitle = value; }
        }

        public string NewValues {
            get { return newValues; }
            set { newValues = value; }
        }

        public ModuleControl() {
            // Runs before properties from markup are applied, so an EditMenuItemTitle set in
            // markup replaces this caption. "en" in any letter case gives "Edit"; every other
            // language gives "Upravit".
            string lang = editorLanguage.ToLower();
            switch (lang) {
                case "en": editMenuItemTitle = "Edit"; break;
                default : editMenuItemTitle = "Upravit"; break;
            }
        }

        /// <summary>
        /// With the module key the result reads TypeName['top'] for moduleKey "top"; OnInit and
        /// RecreateControl record the same timing under both forms.
        /// </summary>
        protected virtual string PerformanceKey(bool withModuleKey) {
            if (withModuleKey) {
                return String.Format("{0}['{1}']", GetType().Name, moduleKey);
            }
            return GetType().Name;
        }

        /// <summary>
        /// Default build: one control parsed from the main template with no object bound;
        /// subclasses override it to add data-driven content.
        /// </summary>
        protected virtual void createControl() {
            Controls.Add(createMainTemplateControl(null));
        }

        /// <summary>
        /// Each browsable field gets a div holding its {FieldName} placeholder, with a CSS class
        /// made of "cms" plus the display name without diacritics. A null object gives one empty
        /// div with class cmsModuleControl.
        /// </summary>
        protected virtual string getDefaultTemplate(DObject obj) {
            if (obj != null) {
                string result = "<div class=\"cms" + StormCMSSystem.RemoveDiacritics(obj.Definition.DisplayName) + "\">";
                foreach (DFieldDefinition d in obj.Definition.Fields.Values) {
                    if (d.IsBrowsable) {
                        result += "<div class=\"cms" + StormCMSSystem.RemoveDiacritics(d.DisplayName) + "\">{" + d.Name + "}</div>";
                    }
                }
                result += "</div>";
                return result;
            }
            return "<div class=\"cmsModuleControl\"></div>";
        }

        /// <summary>
        /// Editor factories passed as a method group to DObjectDetail.ApplyEditors in
        /// createTemplateControl; subclasses can override them to supply other editors for template
        /// fields.
        /// </summary>
        protected virtual System.Web.UI.Control createEditor(string editorPrefix, DFieldDefinition def, DObject o) {
            return DObjectDetail.CreateEditor(def, o, null, false);
        }

        /// <summary>
        /// Same as the overload above, but the parameter list is handed on to
        /// DObjectDetail.CreateEditor.
        /// </summary>
        protected virtual System.Web.UI.Control createEditor(string editorPrefix, DFieldDefinition def, DObject o, ParamList pars) {
            return DObjectDetail.CreateEditor(def, o, null, false, pars);
        }

        protected override void OnInit(EventArgs e) {
            // After registering with CMSHelper, AJAX support is prepared when requested, then the
            // tree is built; with DebugPerformance enabled, the build time is recorded in ticks.
            base.OnInit(e);
            CMSHelper.AddControl(this);
            
            // Both partial updates and client callbacks need a ScriptManager. One is created if
            // absent, stored in Page.Items under its type so later lookups find it, and added to
            // the form once the page's controls are initialised.
            if (allowPartialUpdate || allowClientCallBack) {
                // Page.Items is checked too, so a manager created earlier in the same request by
                // another ModuleControl, not yet in the form, is reused instead of a second one
                // being made.
                ScriptManager sm = ScriptManager.GetCurrent(Page) ?? (ScriptManager)Page.Items[typeof(ScriptManager)];
                if (sm == null) {
                    sm = new ScriptManager();
                    // A ServiceReference makes the manager emit a client proxy for the
                    // CMSService.asmx web service.
                    sm.Services.Add(new ServiceReference("/CMSService.asmx"));
                    Page.Items[typeof(ScriptManager)] = sm;
                    Page.InitComplete += (sender, args) => Page.Form.Controls.AddAt(0, sm);
                } // potrebuje partial update i kdyz manager existuje, jinak se to nikdy nenastavi a partial update ze zakazanym partial updatem nefunguje
                if (!sm.EnablePartialRendering) sm.EnablePartialRendering = true; // Mono refuses any set once the page's manager is initialised
            }

            if (allowClientCallBack) {
                // Registers the client-side callServer and getServerResult functions for this
                // control type.
                addCallBack();
            }

            long p = 0;
            // Ticks are 100-nanosecond units; p ends up holding the ticks spent in createControl.
            if (DebugPerformance.Enabled) p = DateTime.Now.Ticks;
            if (createControlOnInit) createControl();
            if (DebugPerformance.Enabled) {
                p = DateTime.Now.Ticks - p;
                DebugPerformance.AddPagePerformance(HttpContext.Current, PerformanceKey(false), p);
                DebugPerformance.AddPagePerformance(HttpContext.Current, PerformanceKey(true), p);
            }
        }

        /// <summary>
        /// Znovu vytvoří control - má to i tak nevýhodu ve znovuvykreslení v callbacku
        /// </summary>
        public void RecreateControl() {
            // Clearing also removes an UpdatePanel added earlier, which is why the panel is added
            // again at the end.
            Controls.Clear();
            long p = 0;
            if (DebugPerformance.Enabled) p = DateTime.Now.Ticks;
            createControl();
            if (DebugPerformance.Enabled) {
                p = DateTime.Now.Ticks - p;
                DebugPerformance.AddPagePerformance(HttpContext.Current, PerformanceKey(false), p);
                DebugPerformance.AddPagePerformance(HttpContext.Current, PerformanceKey(true), p);
            }
            if (allowPartialUpdate && updatePanelAdded) { // tady se dostane, pokud se pouzije na callbacku metoda, ktera prekresli
                addPartialUpdate();
            }
        }
      
        public void ClearCache() {
            // The ClearCacheKeys text is passed unchanged to StormCMSPage.ClearCache.
            StormCMSPage.ClearCache(clearCacheKeys);
        }

        protected virtual void setSEO(DObject obj) {
            // Only stores the object; the title and meta tags are written in OnLoad, so a call
            // after this control's OnLoad has no effect on the current request.
            if (!setPageSeo) return;
            seoOnLoad = obj;
        }

        public void SetSeo(DObject obj) {
            this.setSEO(obj);
        }

        public void ClearSeo() {
            seoOnLoad = null;
        }

        protected override void OnLoad(EventArgs e) {
            // First the built children are wrapped in an UpdatePanel when partial update is on,
            // then SEO is applied from the object stored by setSEO.
            base.OnLoad(e);
            if (allowPartialUpdate) {
                addPartialUpdate();
            }

            if (seoOnLoad == null) return;

            if (OnSetSeo != null) {
                DObjectEventArgs dobje = new DObjectEventArgs(seoOnLoad);
                OnSetSeo(this, dobje);
                if (dobje.Cancel) {
                    return;
                }
            }

            DObject o;

            o = seoOnLoad;


            //nastaveni title, met description a meta keywords
            string title = this.pageTitle;
            string description = this.seoDescription;
            string keywords = this.seoKeywords;

            try {

                if (o["SeoTitle"].AsStringN != "") {
                    title = o["SeoTitle"].AsStringN;
                }
                if (o["SeoDescription"].AsStringN != "") {
                    description = o["SeoDescription"].AsStringN;
                }
                if (o["SeoKeywords"].AsStringN != "") {
                    keywords = o["SeoKeywords"].AsStringN;
                }
                if (description != "") {
                    // The texts act as formats for the object's ToString(format); description and
                    // keywords are HTML-decoded afterwards, the title is not.
                    description = this.Server.HtmlDecode(o.ToString(description));
                }
                if (keywords != "") {
                    keywords = this.Server.HtmlDecode(o.ToString(keywords));
                }

                if (title != "") {
                    title = o.ToString(title);
                }

                if (!string.IsNullOrEmpty(title)) {
                    // Prefix and suffix from the settings are added only when the title does not
                    // already start or end with them, so repeated runs do not double them.
                    if (!string.IsNullOrEmpty(StormCMSSystem.Settings["SEO.TitlePreffix"])) {
                        string preffix = StormCMSSystem.Settings["SEO.TitlePreffix"];
                        if (!title.StartsWith(preffix)) title = preffix + title;
                    }
                    if (!string.IsNullOrEmpty(StormCMSSystem.Settings["SEO.TitleSuffix"])) {
                        string suffix = StormCMSSystem.Settings["SEO.TitleSuffix"];
                        if (!title.EndsWith(suffix)) title = title + suffix;
                    }
                }

                // The paging value is zero-based, so page=2 yields 3, and with the default format
                // a title "News" becomes "News - strana 3". A value that does not convert leaves
                // page at 1.
                if (!string.IsNullOrEmpty(seoAddPage) && !string.IsNullOrEmpty(pageParamName) && !string.IsNullOrEmpty(Request[pageParamName]) && Request[pageParamName] != "0") {
                    int page = 1;
                    try {
                        page = Convert.ToInt32(Request[pageParamName]) + 1;
                    } catch {
                    }
                    title = string.Format(seoAddPage, title, page);
                    description = string.Format(seoAddPage, description, page);
                }

                // Meta content is plain text: HTML is stripped, line breaks become spaces and runs
                // of spaces shrink to one, so "a   b" ends as "a b".
                description = StormCMSSystem.RemoveHtml(description).Replace(Environment.NewLine, " ");
                while (description.Contains("  ")) description = description.Replace("  ", " ");

                keywords = StormCMSSystem.RemoveHtml(keywords);
                title = StormCMSSystem.RemoveHtml(title);
              
                // textová variaba obsahuje html, je třeba ji převést na meta content, kde se nesmí objevovat html.
                if (description.Length > 150) {
                    description = description.Substring(0, 150);
                }

                if (title != "") {
                    Page.Title = title;
                }

                System.Web.UI.HtmlControls.HtmlMeta mDesc = null;
                System.Web.UI.HtmlControls.HtmlMeta mKeywords = null;

                // Existing description and keywords tags are matched by name without regard to
                // case. Missing ones are appended to the header even when the new content turns
                // out empty, and then stay without content.
                foreach (Control cp in Page.Header.Controls) {
                    if (cp is System.Web.UI.HtmlControls.HtmlMeta) {
                        if (((System.Web.UI.HtmlControls.HtmlMeta)cp).Name.ToLower() == "description") {
                            mDesc = (System.Web.UI.HtmlControls.HtmlMeta)cp;
                        }
                        if (((System.Web.UI.HtmlControls.HtmlMeta)cp).Name.ToLower() == "keywords") {
                            mKeywords = (System.Web.UI.HtmlControls.HtmlMeta)cp;
                        }
                    }
                }
                if (mDesc == null) {
                    mDesc = new System.Web.UI.HtmlControls.HtmlMeta();
                    mDesc.Name = "description";
                    Page.Header.Controls.Add(mDesc);
                }
                if (mKeywords == null) {
                    mKeywords = new System.Web.UI.HtmlControls.HtmlMeta();
                    mKeywords.Name = "keywords";
                    Page.Header.Controls.Add(mKeywords);
                }

                if (description != "") {
                    mDesc.Content = description;
                }

                if (keywords != "") {
                    mKeywords.Content = keywords;
                }

                if (StormCMSSystem.Debug) {
                    StormCMSSystem.LogToSession(string.Format("Seo debug ({3}:{4}): Title: {0}, Desc: {1}, Keywords: {2}", title, description, keywords, GetType().Name, moduleKey));
                }
            } catch (Exception ex) {
                if (StormCMSSystem.Debug) {
                    StormCMSSystem.LogToSession(string.Format("Chyba Seo {0}", ex.Message));
                }
            }
        }

        protected string getFullUrl(string url) {
            // An empty url gives the current request URL. An http or https URL is returned as is.
            // Anything else is resolved against the request URL, so "detail.aspx" requested from
            // "/a/list.aspx" becomes ".../a/detail.aspx" on the same host.
            if (url == "") return Page.Request.Url.ToString();

            if (url.ToLower().StartsWith("http://") || url.ToLower().StartsWith("https://")) {
                return url;
            }
            url = new System.Uri(Page.Request.Url, url).ToString();
            return url;
        }

        protected bool checkField(DFieldDefinition field) {
            // An empty Fields list admits every field. Otherwise a field passes when the list
            // holds its Name, its Name with the first five characters removed, or its DisplayName.
            if (fields == "") return true;

            List<string> arrFields = new List<string>();
            arrFields.AddRange(fields.Split(';'));

            if (arrFields.IndexOf(field.Name) > -1) {
                return true;
            }

            // Split keeps empty entries, so a list such as "a;;b" or one ending in ';' also admits
            // a field whose name is exactly five characters long, since the cut name is then
            // empty.
            if (field.Name.Length >= 5 && arrFields.IndexOf(field.Name.Substring(5)) > -1) {
                return true;
            }

            if (arrFields.IndexOf(field.DisplayName) > -1) {
                return true;
            }

            return false;

        }

        protected ISelect getSelect(ISelect sel, string defaultSort)
        {
            // Filled DataSql replaces everything else: joins, count, filter and sort are then not
            // applied. Otherwise each setting is applied in turn, always continuing with the
            // select returned by the previous call.
            if (!string.IsNullOrEmpty(dataSql))
            {
                #region Raw SQL

                sel.Sql = dataSql;
                #endregion
            }
            else
            {
                #region Select

                //join
                if (!string.IsNullOrEmpty(dataJoin))
                {
                    // Each entry is "target=condition", split at the first '='; an entry with no
                    // '=' or one starting with '=' is skipped. "Author=Article.AuthorId=Author.Id"
                    // joins Author on "Article.AuthorId=Author.Id".
                    foreach (string join in dataJoin.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                    {
                        int joini = join.IndexOf("=");
                        if (joini > 0)
                        {
                            sel = sel.Join(join.Substring(0, joini), join.Substring(joini + 1), false);
                        }
                    }
                }

                //left join
                if (!string.IsNullOrEmpty(dataLeftJoin))
                {
                    foreach (string join in dataLeftJoin.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                    {
                        int joini = join.IndexOf("=");
                        if (joini > 0)
                        {
                            // Same format as DataJoin; the true flag asks the select for a left
                            // join.
                            sel = sel.Join(join.Substring(0, joini), join.Substring(joini + 1), true);
                        }
                    }
                }

                //pocet
                if (dataCount > 0)
                {
                    sel = sel.Top(dataCount);
                }

                //filtr
                if (dataFilter != "")
                {
                    if (string.IsNullOrEmpty(dataParameters))
                    {
                        sel = sel.Where(dataFilter);
                    }
                    else
                    {
                        List<SelectParam> ps = new List<SelectParam>();
                        // "DataParameters" such as "id=5;lang=cz" become parameters id with value
                        // "5" and lang with value "cz"; a value may itself contain '=' because
                        // only the first one splits.
                        foreach (string p in dataParameters.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                        {
                            int pi = p.IndexOf("=");
                            if (pi == -1)
                            {
                                throw new Exception(string.Format("Invalid format of DataParameters '{0}' in '{1}'", dataParameters, p));
                            }
                            ps.Add(new SelectParam(p.Substring(0, pi), p.Substring(pi + 1)));
                        }
                        sel = sel.Where(dataFilter, ps);
                    }
                }

                //sort
                if (dataSort != "")
                {
                    sel = sel.Order(dataSort);
                }
                else if (defaultSort != "" && defaultSort != null)
                {
                    sel = sel.Order(defaultSort);
                }
                #endregion
            }
            return sel;
        }

        public override void Dispose()
        {
            // Releases the select exposed by Select when it is disposable, then the base control.
            if (Select != null && Select is IDisposable)
                ((IDisposable)Select).Dispose();
            base.Dispose();
        }

        #region Menu editace
        protected void createEditMenu(Control parent, string menuTitle, string itemTitle, object action) {
            // Convenience overload for a menu with exactly one item.
            Dictionary<string, object> items = new Dictionary<string, object>();
            items.Add(itemTitle, action);
            createEditMenu(parent, menuTitle, items);
        }

        protected void createEditMenu(Control parent, string title, Dictionary<string, object> items) {
            // The menu id defaults to the type name, an underscore and the module key, before
            // FormatControlId adjusts it.
            createEditMenu(parent, title, items,GetType().Name + "_" + moduleKey);
        }

        protected void createEditMenu(Control parent, string title, Dictionary<string, object> items, string id) {
            // Nothing is rendered when menus are disabled or there are no items.
            if (!allowEditMenu || items.Count == 0) return;

            id = StormCMSSystem.FormatControlId(id);

            //pokud na vstupu je generovany kontrol, je treba hledat path az nahoru a umistit edit div do controlu, kteryj ma controlEdit prjefix
            if (parent.ID != null && parent.ID.StartsWith("parsedControl")) {
                // "parsedControl" is 13 characters long, so Substring(13) yields the suffix from
                // createTemplateControl: parent "parsedControl_5" leads to the placeholder
                // "controlEdit_5" that replaced {ControlEdit} in the same template.
                Control controlEditHolder = StormCMSSystem.FindControlFullRecursive(parent, "controlEdit" + parent.ID.Substring(13));
                if (controlEditHolder != null) parent = controlEditHolder;
            }

            // A LiteralControl cannot hold child controls, so the menu climbs to the nearest
            // non-literal ancestor; when the climb runs out of parents, no menu is added.
            while (parent is LiteralControl && parent != null) {
                if (parent.Parent == null) return; // nenasel se kontrol (typicky pro samostatny modul)
                parent = parent.Parent;
            }

            // Resulting markup: div.moduleEdit, then ul, then li.menuEdit holding the title link
            // and a nested ul of popup items.
            System.Web.UI.HtmlControls.HtmlGenericControl div = new System.Web.UI.HtmlControls.HtmlGenericControl("div");
            div.Attributes.Add("class", "moduleEdit");
            div.ID = id + "_Div";

            parent.Controls.Add(div);

            System.Web.UI.HtmlControls.HtmlGenericControl ul = new System.Web.UI.HtmlControls.HtmlGenericControl("ul");
            div.Controls.Add(ul);

            System.Web.UI.HtmlControls.HtmlGenericControl li = new System.Web.UI.HtmlControls.HtmlGenericControl("li");
            li.Attributes["class"] = "menuEdit";

            li.ID = id + "_LI";
            li.InnerHtml = "<a href='#'>" + title + "</a>";

            ul.Controls.Add(li);
            if (items != null && items.Count > 0) {
                ul = new System.Web.UI.HtmlControls.HtmlGenericControl("ul");
                ul.ID = id + "_UL";
                li.Controls.Add(ul);

                if (parent.ID == null || parent.ID == "") {
                    // The parent gets an id derived from the menu id before it is handed to
                    // AddHoverMenu.
                    parent.ID = id + "_parent";
                }

                StormCMSSystem.AddHoverMenu(parent, ul, li);

                foreach (KeyValuePair<string, object> s in items) {
                    li = new System.Web.UI.HtmlControls.HtmlGenericControl("li");
                    li.Attributes["class"] = "menuEditPopupItem";
                    // Only string values become links; any other value leaves an empty list item.
                    if (s.Value is string) {
                        // Bare ampersands are escaped for the href, while "&amp;" already present
                        // is left as it is.
                        if (urlAmpRegex.IsMatch(s.Value.ToString())) {
                            li.InnerHtml = "<a href='" + urlAmpRegex.Replace(s.Value.ToString(), "&amp;") + "'>" + s.Key + "</a>";
                        }
                        else {
                            li.InnerHtml = "<a href='" + s.Value + "'>" + s.Key + "</a>";
                        }
                    }
                    ul.Controls.Add(li);
                }
            }
        }
        #endregion

        #region Item edit

        /// <summary>
        /// Builds a hidden container with one link per caption, placed in the "itemEdit"
        /// placeholder of the item's template when one can be found, otherwise in the parent
        /// itself.
        /// </summary>
        protected void createItemEdit(Control parent, string id, string[] captions, object[] urls) {
            if (!allowEditItem) return;

            Control editHolder = parent;

            //pokud je na vstupu generovany kontrol, je treba podle sablony najit puvodni
            if (parent.ID != null && parent.ID.StartsWith("parsedControl")) {
                // As in createEditMenu, the 13-character "parsedControl" prefix is cut off to find
                // "itemEdit" plus the same suffix.
                Control itemEditHolder = StormCMSSystem.FindControlFullRecursive(parent, "itemEdit" + parent.ID.Substring(13));
                if (itemEditHolder != null) editHolder = itemEditHolder;
            }


            //nasadi div s vypnutejma itemama
            System.Web.UI.HtmlControls.HtmlGenericControl div = new System.Web.UI.HtmlControls.HtmlGenericControl(editItemTagName);
            div.Attributes.Add("class", "moduleItemEdit");
            div.Style.Add("display", "none");
            div.ID = id + "_Div";

            // captions and urls are parallel arrays, and urls needs at least captions.Length
            // entries. An EventHandler entry wires a server-side click, any other entry becomes
            // the href through ToString; the anchors get the ids id_0, id_1 and so on.
            for (int i = 0; i < captions.Length; i++) {
                System.Web.UI.HtmlControls.HtmlAnchor a = new System.Web.UI.HtmlControls.HtmlAnchor();
                a.Attributes["class"] = "editChange";
                a.ID = id + "_" + i;
                div.Controls.Add(a);
                div.Controls.Add(new LiteralControl("<br />"));
                a.InnerText = captions[i];

                if (urls[i] is EventHandler) {
                    a.ServerClick += (EventHandler)urls[i];
                }
                else {
                    // the anchor encodes its href itself
                    a.HRef = urls[i].ToString();
                }
            }

            // Inserted at index 0, so the hidden links come before the item's own content in the
            // holder.
            editHolder.Controls.AddAt(0, div);
            if (parent.ID == null || parent.ID == "") {
                parent.ID = id + "_parent";
            }
            StormCMSSystem.AddHoverMenu(parent, div, parent);
        }

        /// <summary>
        /// Jednoduchá varianta itemEdit, jde vždy o editaci
        /// </summary>
        protected void createItemEdit(Control parent, string id, string editurl) {
            // One link captioned with editMenuItemTitle ("Edit" or "Upravit" unless set) that
            // points at editurl.
            createItemEdit(parent, id, new string[] { editMenuItemTitle }, new string[] { editurl });
        }

        #endregion


        /// <summary>
        /// Řeší pouze otevření stránky pro editaci, vracejíci url s id modulekey, binder a jazyk
        /// </summary>
        /// <param name="objectId">-1 pro add nebo stringid</param>
        protected string getDetailHref(string objectName, string objectId, string values = "") {
            // For a new object (id "-1") with no explicit values, the configured NewValues are
            // sent as the defaults. The module key, binder name and admin template go into the URL
            // through StormCMSSystem.GetDetailHref.
            if (objectId == "-1" && string.IsNullOrEmpty(values) && !string.IsNullOrEmpty(newValues)) {
                values = newValues;
            }
            return StormCMSSystem.GetDetailHref(objectName, objectId, values, adminTemplateFile, moduleKey, binderName, "", Page);
        }

        /// <summary>
        /// Zda je logujici role z usera zadana ve vedoucích rolich pro objekt (dval nebo type) nebo množinu všech objektů 
        /// v případě EditorRights na datacontext (když prázdné (i v hierarchii), tak true, jinak podle role)
        /// </summary>
        /// <example>
        /// HasEditorRights("Gallery");
        /// </example>
        public bool HasEditorRights(string objectName) {
            return StormCMSSystem.HasEditorRights(null, objectName, moduleKey);
        }

        public bool HasEditorRights(DObject obj, string objectName) {
            return StormCMSSystem.HasEditorRights(obj, objectName, moduleKey);
        }

        public bool HasEditorRights(DObject obj, string objName, string modKey) {
            // An empty module key falls back to this control's ModuleKey.
            if (string.IsNullOrEmpty(modKey)) modKey = moduleKey;
            return StormCMSSystem.HasEditorRights(obj, objName, modKey);
        }

        /// <summary>
        /// Schová datacontrol, pokud je nastaven
        /// </summary>
        public void HideParent() {
            // Only HtmlControl and WebControl parents are hidden, through an inline display:none
            // style; any other parent type is left visible.
            if (!hideParentOnBlank) { return; }
            if (Parent is HtmlControl) ((HtmlControl)Parent).Style["display"] = "none";
            if (Parent is WebControl) ((WebControl)Parent).Style["display"] = "none";
        }

        protected string getItemTemplate() {
            // Loaded once per control instance; only null triggers loading, so a resulting empty
            // string is cached as well.
            if (itemTemplateContent == null) {
                itemTemplateContent = getTemplateContent(itemTemplate, defaultItemTemplate, itemTemplateFile);
            }
            return itemTemplateContent;
        }

        protected string getTemplateContent(System.Web.UI.ITemplate t) {
            // The ITemplate is instantiated into a TextTemplateContainer, and the text it collects
            // is returned.
            TextTemplateContainer template = new TextTemplateContainer();
            t.InstantiateIn(template);
            return template.Content;
        }

        protected string getTemplateContent(System.Web.UI.ITemplate t, string defaultContent, string templateFile) {
            string result = "";


            // A template file takes precedence, and its name is first passed through
            // FormatTemplate with no values, so the name may itself contain placeholders. An empty
            // result falls through to the inline template and then to defaultContent.
            if (templateFile != "") {
                result = CMSHelper.GetFileTemplate(StormCMSSystem.FormatTemplate(this, templateFile, new Dictionary<string, object>()));
            }

            if (t != null && result == "") {
                result = getTemplateContent(t);
            }

            if (result == "") {
                return defaultContent; // default content
            }

            return result;
        }

        protected virtual string getTemplate(DObject obj) {
            // Same precedence as getTemplateContent, with getDefaultTemplate(obj) as the last
            // resort.
            return getTemplateContent(template, getDefaultTemplate(obj), templateFile);
        }

        protected string formatTemplate(string t, DObject obj, string[] keys = null, object[] values = null) {
            return StormCMSSystem.FormatTemplate(this, t, obj, keys, values);
        }

        protected string formatTemplate(string t, string[] keys, object[] values) {
            return StormCMSSystem.FormatTemplate(this, t, keys, values);
        }

        /// <summary>
        /// getTemplate receives null, so when neither file nor inline template exists the fallback
        /// is the empty cmsModuleControl div even though obj is still used for formatting.
        /// </summary>
        protected System.Web.UI.Control createMainTemplateControl(DObject obj) {
            string items = "";
            return createTemplateControl(getTemplate(null), obj, ref items, null, null);
        }

        protected System.Web.UI.Control createMainTemplateControl(DObject obj, ref string itemsId, string[] keys = null, params object[] values) {
            return createTemplateControl(getTemplate(null), obj, ref itemsId, keys, values);
        }

        /// <summary>
        /// Počítadlo je v HttpContext.Items: idčka jsou jedinečná v rámci požadavku a stejná stránka
        /// dává stejné texty šablon, takže ParseControl znovu použije již zkompilovanou šablonu.
        /// </summary>
        protected string getUniqueControlId() {
            // The counter starts from 1 when absent, so the first id in a request is "_2", the
            // next "_3". Each createTemplateControl call through createFormats advances it twice.
            int uniqueItemsId = (HttpContext.Current.Items["ModuleControl.uniqueItemsId"] as int? ?? 1) + 1;
            HttpContext.Current.Items["ModuleControl.uniqueItemsId"] = uniqueItemsId;
            return "_" + uniqueItemsId;
        }

        /// <summary>
        /// Formuluje controly tak, že nahradí {ControlEdit}, {ItemEdit} - edit menu pro item, a libolně nastavitelné parametry
        /// </summary>
        protected System.Web.UI.Control createTemplateControl(string templateContent, Dictionary<string, object> formats, params DObject[] objs) {
            // Steps in order: formatParameters, edit placeholders, optional NVelocity pass, editor
            // markers, brace formatting, then ParseControl. The first object fills single-brace
            // placeholders, and every object is offered to NVelocity and to the editor search.
            Control cc = null;
            DObject o = null;

            if (objs.Length > 0) o = objs[0];

            string keyId = this.getUniqueControlId();

            // The "#!NVELOCITY" marker is found anywhere in the text and in any letter case.
            bool nvelocity = templateContent.ToUpper().Contains("#!NVELOCITY");


            try {

                //parametry - jsou ulozeny jako ;param1=a;param2=b a predavaji se sem jako pole [param1, a] ...
                if (!string.IsNullOrEmpty(formatParameters)) {
                    foreach (string p in formatParameters.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)) {
                        // Only the text between the first and second '=' becomes the value:
                        // "size=a=b" adds size with value "a". Names already in formats keep the
                        // caller's value.
                        if (p.Contains("=") && !formats.ContainsKey(p.Split(new char[] { '=' })[0])) {
                            formats.Add(p.Split(new char[] { '=' })[0], p.Split(new char[] { '=' })[1]);
                        }
                    }
                }

                //menu s funkcemi editace kontroly a itemu - {ControlEdit}, {ItemEdit}                
                if (templateContent.Contains("{ControlEdit}")) {
                    // The placeholder ids carry keyId so that createEditMenu and createItemEdit
                    // can find them from the parsed control's id.
                    templateContent = templateContent.Replace("{ControlEdit}", "<asp:PlaceHolder id=\"controlEdit" + keyId + "\" runat=\"server\" />");
                }
                if (templateContent.Contains("{ItemEdit}")) {
                    templateContent = templateContent.Replace("{ItemEdit}", "<asp:PlaceHolder id=\"itemEdit" + keyId + "\"  runat=\"server\" />"); // pridavani idecka je tu proto, že za Template muze byt komponenta, ktera v ControAddedu nastavuje itemID
                }
                //nvelocity sablony
                if (nvelocity) {

                    //parametry sablon na konci, aby se neprepisovaly
                    if (!formats.ContainsKey("sender")) {
                        formats.Add("sender", this);
                    }

                    if (!formats.ContainsKey("obj") && objs.Length > 0) {
                        formats.Add("obj", objs[0]);
                    }
                    for (int i = 0; i < objs.Length; i++) {
                        string key = string.Format("obj{0}", i);
                        if (!formats.ContainsKey(key)) {
                            formats.Add(key, objs[i]);
                        }
                    }

                    templateContent = StormCMSSystem.FormatNVTemplate(templateContent, formats);
                }

                // FindEditors receives the text by ref and may rewrite it; the definitions it
                // returns are applied to the parsed controls by ApplyEditors.
                fieldEdits = DObjectDetail.FindEditors(ref templateContent, editorPrefix, objs);

                {
                    // A single '{' not next to another '{' (searched with a leading space so
                    // position 0 counts) means placeholders exist and full formatting runs;
                    // otherwise only doubled braces are collapsed, so "{{x}}" becomes "{x}".
                    if (System.Text.RegularExpressions.Regex.IsMatch(" " + templateContent, "[^{]{[^{]")) {
                        templateContent = StormCMSSystem.FormatTemplate(this, templateContent, o, formats).TrimEnd(); // protoze je to pak v panelu a lepici znak pak vadi
                    }
                    else {
                        templateContent = templateContent.Replace("{{", "{").Replace("}}", "}");
                    }
                }

                // nastaveni base path pro korene. Typicky obrazky v šabloně, ale hlavně integrace control v control nutná
                this.AppRelativeVirtualPath = "~/";
                templateContent = templateContent.TrimStart(' ').TrimEnd(' ');  // odsunuti vsech mezer

                //vytvoření kontrolu a nastavení idčka
                cc = this.ParseControl(templateContent, true); 

                DObjectDetail.ApplyEditors(cc, fieldEdits, editorPrefix, createEditor);

                // pokud sablona obsahuje pouze jeden element, pouzije se primo tento element
                if (cc.Controls.Count == 1 && !(cc.Controls[0] is LiteralControl)) {
                    cc = cc.Controls[0];
                }

                // The "parsedControl" id links this control to its placeholders; a returned
                // control that already has its own id keeps it, and the edit helpers then use it
                // without that lookup.
                if (string.IsNullOrEmpty(cc.ID)) {
                    cc.ID = "parsedControl" + keyId;
                }
            } catch (Exception e) {
                if (StormCMSSystem.Debug) {
                    return new LiteralControl("Chyba šablony: " + e.Message + " - " + e.StackTrace);
                }
                return new LiteralControl("Chyba šablony: " + e.Message);
            }

            return cc;

        }

        /// <summary>
        /// "sender" and "obj" are always present; keys and values are paired by index, values needs
        /// at least as many entries as keys, and a repeated key keeps its first value.
        /// </summary>
        protected Dictionary<string, object> createFormats(ref string itemsId, ref string templateContent, string[] keys, object[] values, DObject obj)
        {
            string keyId = this.getUniqueControlId();

            // bezne parametry
            Dictionary<string, object> formats = new Dictionary<string, object>();
            formats.Add("sender", this);
            formats.Add("obj", obj);

            if (keys != null && values != null)
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    if (!formats.ContainsKey(keys[i])) formats.Add(keys[i], values[i]);
                }
            }            

            // With itemsId "items" and keyId "_3", {Items} becomes a placeholder with id
            // "items_3", and itemsId returns to the caller as "items_3" for FindControl.
            if (itemsId != String.Empty)
            {
                templateContent = templateContent.Replace("{Items}", "<asp:PlaceHolder id=\"" + itemsId + keyId + "\" runat=\"server\" />");
                itemsId = itemsId + keyId;
            }

            return formats;
        }
        
        /// <summary>
        /// Template with no object and no {Items} placeholder.
        /// </summary>
        protected System.Web.UI.Control createTemplateControl(string templateContent) {
            string items = "";
            return createTemplateControl(templateContent, null, ref items);
        }

        protected System.Web.UI.Control createTemplateControl(string templateContent, DObject obj, ref string itemsId, string[] keys = null, params object[] values) {

            // createFormats may rewrite templateContent and itemsId through ref before the text is
            // parsed.
            Dictionary<string, object> formats = createFormats(ref itemsId, ref templateContent, keys, values, obj);

            return createTemplateControl(templateContent, formats, obj);
        }

        protected string getDefaultResourceTemplate(string resourceName) {
            // The file is looked up under DefaultTemplates in the content folders of the current
            // language and then of the default language. If no file exists, the embedded resource
            // "StormCMS.DefaultTemplates." plus the name is used, and if that fails a message text
            // is returned in its place.
            string path = string.Format("DefaultTemplates/{0}", resourceName);

            path = CMSHelper.GetTemplateFilename(path, new string[] { string.Format("/content/{0}", StormCMSSystem.Language), string.Format("/content/{0}", StormCMSSystem.DefaultLanguage)});

            path = HttpContext.Current.Server.MapPath(path);
            if (File.Exists(path)) {
                if (StormCMSSystem.Debug) {
                    StormCMSSystem.LogToSession(string.Format("Control '{0}' modulekey '{1}' use file '{2}' template for '{3}'", GetType().ToString(), moduleKey, path, resourceName));
                }
                return File.ReadAllText(path);
            }

            if (StormCMSSystem.Debug) {
                StormCMSSystem.LogToSession(string.Format("Control '{0}' modulekey '{1}' not use file '{2}' (file not exist) template for '{3}'", GetType().ToString(), moduleKey, path, resourceName));
            }

            try {
                return StormCMSSystem.GetResource(typeof(StormCMS.CMSResources), "StormCMS.DefaultTemplates." + resourceName);
            }
            catch {
                return string.Format("Šablona '{0}' nebyla nalezena.", resourceName);
            }
        }

        /// <summary>
        /// "a=1&amp;amp;b=2&amp;c=3" first becomes "a=1&amp;b=2&amp;c=3" and then
        /// "a=1&amp;amp;b=2&amp;amp;c=3".
        /// </summary>
        private string replaceAmp(string url) {
            // First unescaping "&amp;" and then escaping every "&" keeps an already escaped URL
            // from being escaped twice.
            return url.Replace("&amp;", "&").Replace("&", "&amp;");
        }

        /// <summary>
        /// Vytvoří odkazy na stránkování
        /// </summary>
        protected Control createPages(int pageSize, int objCount, int page, string cssClass) {
            // page is zero-based. At most pagesControls numbered links appear, starting
            // middleItems before the current page, plus jump links to the first and last page when
            // they fall outside that window.
            int pagesControls = 5;
            int middleItems = 2;

            // Links keep the current raw URL and change only the paging parameter through
            // URL.ChangeQuery; each href is HTML-encoded.
            string url = StormCMSSystem.GetFullUrl(Page.Request.RawUrl, Page);

            // With pageSize zero or less, or when every object fits on one page, an empty literal
            // is returned.
            if (pageSize > 0 && objCount > pageSize) {
                // objCount/pageSize is integer division, so lastPage is the floor; it drops by one
                // when the division is exact. 95 objects at 10 per page give 9 (pages 0 to 9), 100
                // objects give 10 - 1 = 9.
                int lastPage = (int)Math.Ceiling((double)(objCount/pageSize));
                if (lastPage * pageSize == objCount) lastPage--;

                //UPDATE PANEL
                System.Web.UI.HtmlControls.HtmlGenericControl up = new System.Web.UI.HtmlControls.HtmlGenericControl("div");
                up.Attributes["class"] = "pages " + cssClass;
                up.Controls.Add(new LiteralControl("<div class=\"" + cssClass + "Controls\">"));

                //FIRSTPAGE
                if (page == 0) {
                    up.Controls.Add(new LiteralControl("<span class=\"first-page\" >|&lt;</span>"));
                } else {
                    up.Controls.Add(new LiteralControl("<a class=\"first-page page-" + page + "\" href=\"" + HttpUtility.HtmlEncode(URL.ChangeQuery(url, pageParamName + "=" + (page - 1), (string[])null)) + "\">|&lt;</a>"));
                }

                //MIDDLE CONTROLS                
                int first = Math.Max(page - middleItems, 0);
                int last = Math.Min(lastPage, first + pagesControls - 1);

                // The link to page 1 and the ellipsis appear when there are more than five pages
                // and the window starts past the first ones; page 5 of 10 qualifies, page 2 does
                // not.
                if (lastPage > pagesControls && page > middleItems) {
                    up.Controls.Add(new LiteralControl("<a href=\"" + HttpUtility.HtmlEncode(URL.ChangeQuery(url, pageParamName + "=" + (0), (string[])null)) + "\">" + 1 + "</a>"));
                    up.Controls.Add(new LiteralControl("<span class=\"more-pages\" >...</span>"));
                }

                for (int i = first; i <= last; i++) {
                    if (page == i) {
                        up.Controls.Add(new LiteralControl("<span class=\"page-selected  page-" + page + "\">" + (i + 1) + "</span>"));
                    } else {
                        up.Controls.Add(new LiteralControl("<a class=\"page-" + page + "\" href=\"" + HttpUtility.HtmlEncode(URL.ChangeQuery(url, pageParamName + "=" + i, (string[])null)) + "\">" + (i + 1) + "</a>"));
                    }
                }

                // The trailing ellipsis and last-page link appear only while page is below
                // lastPage minus 2.
                if (lastPage > pagesControls && page < lastPage - middleItems) {
                    up.Controls.Add(new LiteralControl("<span class=\"more-pages\">...</span>"));
                    up.Controls.Add(new LiteralControl("<a href=\"" + HttpUtility.HtmlEncode(URL.ChangeQuery(url, pageParamName + "=" + (lastPage), (string[])null)) + "\">" + (lastPage + 1) + "</a>"));
                }

                //LAST PAGE
                if (page == lastPage) {
                    up.Controls.Add(new LiteralControl("<span class=\"last-page  page-" + page + "\">&gt;|</span>"));
                } else {
                    up.Controls.Add(new LiteralControl("<a class=\"last-page  page-" + page + "\" href=\"" + HttpUtility.HtmlEncode(URL.ChangeQuery(url, pageParamName + "=" + (page + 1), (string[])null)) + "\">&gt;|</a>"));
                }
                up.Controls.Add(new LiteralControl("</div>"));

                return up;
            }

            return new LiteralControl("");
        }

        /// <summary>
        /// Uložení do DB
        /// </summary>
        public virtual bool Save(ref string message) {
            return true;
        }

        protected void updateObject(DObject obj, string prefix) {
            string errors = "";
            
            
            // DObjectDetail.UpdateObject fills the object from the posted editors with the given
            // prefix; a failure becomes an exception carrying the collected error text.
            if (!DObjectDetail.UpdateObject(this, obj, ref errors, new string[] { prefix }))
                throw new Exception(errors);

        }

        /// <summary>
        /// Metoda zastupujici Request.Form, doplnuje dohledani hodnoty podle ASP.NET prefixů
        /// </summary>
        /// <param name="editName"></param>
        /// <returns></returns>
        protected string getFormValue(string editName) {
            // An exact form key wins. Otherwise the first key ending in "$" plus the name is used,
            // which matches names carrying naming-container prefixes such as "ctl00$main$title".
            // An empty posted value is treated like a missing one.
            string value = Request.Form[editName];

            if (String.IsNullOrEmpty(value)) {
                //metoda pro dohledani ASP.NET prefixù
                foreach (string editKey in Request.Form.AllKeys) {
                    if (editKey.EndsWith("$" + editName)) {
                        value = Request.Form[editKey];
                        break;
                    }
                }

            }
            return value;
        }

        #region Ajax

        protected virtual void addPartialUpdate() {
            // Conditional mode with ChildrenAsTriggers means the panel refreshes when a postback
            // starts inside it.
            UpdatePanel up = new UpdatePanel();
            up.UpdateMode = UpdatePanelUpdateMode.Conditional;
            up.ChildrenAsTriggers = true;
            // Adding a control to the panel removes it from this collection, so a copy is enumerated
            // (and no Clear: it would restart the automatic ids that the moved controls already hold).
            foreach (Control c in Controls.Cast<Control>().ToList()) {
                up.ContentTemplateContainer.Controls.Add(c);
            }
            Controls.Add(up);
            updatePanelAdded = true;
        }

        /// <summary>
        /// Add client call back, which can be used directly - not thru postback
        /// </summary>
        protected virtual void addCallBack() {
            // The generated callServer(args, context) sends args through the ASP.NET callback
            // mechanism. getServerResult parses the reply with jQuery.parseJSON, so the page needs
            // jQuery, and hands it to the function named by clientCallbackFunction.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("function callServer(args, context){");
            sb.AppendFormat("  {0};\n", Page.ClientScript.GetCallbackEventReference(this, "args", "getServerResult", "context"));
            sb.AppendLine("}");

            sb.AppendLine("function getServerResult(args, context){");
            sb.AppendLine("  var json = jQuery.parseJSON(args);");
            sb.AppendFormat("  {0}(json, context); \n", clientCallbackFunction);
            sb.AppendLine("}");

            // The block is keyed by the type name, so several instances of the same type register
            // it only once.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), GetType().Name, sb.ToString(), true);
        }

        /// <summary>
        /// Raises CallBack from client, parse args as json object
        /// </summary>
        /// <returns>Object to be returned to client - serializable, which goes thru NewtonSoft serialization in the end</returns>
        protected virtual Newtonsoft.Json.Linq.JObject ClientCallBack(Newtonsoft.Json.Linq.JObject argument) {
            return null;
        }

        /// <summary>
        /// Internall call back Raise
        /// </summary>
        public virtual void RaiseCallbackEvent(string eventArgument) {
            // ASP.NET calls this and then GetCallbackResult. The argument must be a JSON object,
            // otherwise JObject.Parse throws; only a non-null result replaces the stored reply.
            Newtonsoft.Json.Linq.JObject cbres = Newtonsoft.Json.Linq.JObject.Parse(eventArgument);
            cbres = this.ClientCallBack(cbres);
            if (cbres != null) {
                this.clientCallBackResult = cbres.ToString();
            }
        }

        /// <summary>
        /// Gets result of callback already serialized
        /// </summary>
        public virtual string GetCallbackResult() {
            return this.clientCallBackResult;
        }

        #endregion

        protected IEnumerable<DObject> optimizeMemory(ISelect dataSel) {
            IEnumerable<DObject> res;

            // Memory mode turns " * " in the SQL into the id column (definition prefix plus "id")
            // and reads only ids; the first column of each row must hold an int.
            if (memmoryOptimize) {
                string sql = dataSel.Sql.Replace(" * ", " " + dataSel.Definition.Prefix + "id ");
                var all = dataSel.Binder.GetRawSql(sql, dataSel.DBParameters);
                List<int> ilist = new List<int>();
                foreach (System.Data.DataRow a in all.Rows) {
                    ilist.Add((int)a[0]);
                }
                // The Select is lazy: each enumeration of the result loads every object again
                // through this control's Binder, one GetObject call per id.
                res = ilist.Select(it => Binder.GetObject(dataSel.Definition.Name, it));
            } else {
                res = dataSel.Objects;
            }
            return res;
        }


    }
}
