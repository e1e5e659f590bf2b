/*
 * Base class for CMS pages, built on ViewStatePage. During OnInit it sets the title and meta tags,
 * inserts a template control into a master-page placeholder, sets caching according to login
 * state, registers the versioned script bundle, opens popups for app requests and cm_action, and
 * dispatches module postbacks. The arguments for those postbacks were stored in Session by
 * getPostbackScript under the same key the client posts back. Anthem-callable Ajax_ methods render
 * CMS controls to HTML strings or call methods on controls and modules. Every response depends on
 * the application Cache entry CacheKey, so ClearCache("*") invalidates all dependent responses at
 * once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Security.Cryptography;
using System.Web;
using System.Web.Caching;
using System.Web.Configuration;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using StormCMS.Properties;
using DynamicObjects;
using EvnoTia;
using StormCMS.Controls;
using Anthem;
using System.IO;

namespace StormCMS
{   
    public class StormCMSPage:ViewStatePage
    {
		/// <summary>
		/// OnLoad makes each response depend on this application Cache entry; when ClearCache("*")
		/// overwrites it, every dependent output-cache entry is evicted.
		/// </summary>
		public const string CacheKey = "StormCMSPage_Cache";        
        /// <summary>
        /// Buffers values set before the header meta controls are found; setSeo copies them into
        /// those controls.
        /// </summary>
        private string metaDescription ;
        private string metaKeywords ;    
		/// <summary>
		/// Stays null until checkSeoFields finds or creates the matching meta tag in the page
		/// header.
		/// </summary>
		private HtmlMeta metaDescriptionControl = null;
		private HtmlMeta metaKeywordsControl = null;
        private bool ajaxMethods = false;
        private bool disableBrowserCache = false;
        private string xcodeFile = "";

		public bool DisableBrowserCache
		{
			get { return disableBrowserCache; }
			set { disableBrowserCache = value; }
		}
		public string Parameters
		{
			get { return parameters; }
			set { parameters = value; }
		}
		public string xCodeFile
        {
            get { return xcodeFile; }
            set { xcodeFile = value; }
        }
        
        public bool AjaxMethods
        {
            get { return ajaxMethods; }
            set { ajaxMethods = value; }
        }       

        public string PageTitle
        {
            get { return pageTitle; }
            set { pageTitle = value; }
        }

        public bool ActionsEnabled
        {
            get { return actionsEnabled;  }
            set { actionsEnabled = value; }
        }
        public string TemplatePlaceHolderId
        {
            get { return templatePlaceHolderId; }
            set { templatePlaceHolderId = value; }
        }
        public string TemplateFile
        {
            get { return templateFile; }
            set { templateFile = value; }
        }       

        public string SEOTitle
        {
            get { return Title; }
            set { Title = value; }
        }

        /// <summary>
        /// Unlike MetaDescription, this property calls checkSeoFields on first use, so it can
        /// create the description meta tag itself; the page must have a server-side head.
        /// </summary>
        public string SEODescription
        {
            get 
            {
				if (metaDescriptionControl == null)
					checkSeoFields();

				return metaDescriptionControl.Content;
            }
            set 
            {
				if (metaDescriptionControl == null)
					checkSeoFields();

				metaDescriptionControl.Content = value;
            }
        }
        
        private string pageTitle = "";
        private string parameters = "";
        private string templateFile = "";
        private string templatePlaceHolderId = "formContentPlaceHolder";
        private bool actionsEnabled = true;

		public static event DObjectEvent OnSetSeo;

		
		public StormCMSPage()
		{
		}
		public object GetViewstateValue(string key)
		{
			return ViewState[key];
		}
        /// <summary>
        /// Managers and administrators get no output caching. Otherwise each SqlDependency entry
        /// ("database:table", separated by ';') has SQL notifications enabled for its table if they
        /// are not already on. Example: "Db:Articles;Db:Menu" checks the tables Articles and Menu.
        /// </summary>
        protected override void InitOutputCache(OutputCacheParameters cacheSettings)
        {
			if (StormCMSSystem.LoggedUser != null && StormCMSSystem.LoggedUser.IsInGroups(false, "administrators", "managers"))
			{ 
				cacheSettings.Enabled = false;
			}
			//nastaveni notifikace na db pro pouzite sql dependency
			else if (!string.IsNullOrEmpty(cacheSettings.SqlDependency))
			{
				string[] tblToNotif = System.Web.Caching.SqlCacheDependencyAdmin.GetTablesEnabledForNotifications(StormCMSSystem.ConnectionString);
				foreach (string s in cacheSettings.SqlDependency.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
				{ 
					// The table name is the part after the first colon of each entry.
					string tableName = s.Split(':')[1];
					if (tblToNotif == null || !tblToNotif.Contains(tableName))
					{
						StormSystem.LogMessage(LogType.Debug, @"Nastavena sql notifikace caching pro " + tableName + " url: " + Request.Url.ToString());
						System.Web.Caching.SqlCacheDependencyAdmin.EnableTableForNotifications(StormCMSSystem.ConnectionString, tableName);
					}
				
				}
			
			}




            // Runs after the settings are adjusted, so a disabled cache or newly enabled tables
            // take effect for this page.
            base.InitOutputCache(cacheSettings);
        }
        [Anthem.Method]
        public void Logout()
        {
            StormCMSSystem.Logout();
        }

        [Anthem.Method]
        public object Ajax_InvokeControl(string controlId, string functionname, params object[] parameters)
        {
            Control control = StormCMSSystem.FindControlRecursive(this, controlId);
            if (control == null)
                throw new Exception(string.Format("Control of id: {0} not found", controlId));
            // Only the methods that Anthem may call ([Anthem.Method]) are invoked.
            if (!control.GetType().GetMethods().Any(m => m.Name == functionname && m.IsDefined(typeof(Anthem.MethodAttribute), true)))
                throw new Exception(string.Format("Method {0} not allowed", functionname));
            return ObjectHelper.InvokeObject(control, functionname, parameters);
        }

		[Anthem.Method]
		public object Ajax_InvokeModule(string functionname, params object[] parameters)
		{
			// Calls the named method on the module that StormCMSSystem.LastModule returns, passing
			// the Ajax arguments through.
			return ObjectHelper.InvokeObject(StormCMSSystem.LastModule, functionname, parameters);
		}

		[Anthem.Method]
		public object Ajax_InvokeCMSModule(string functionname, params object[] parameters)
		{
			// Same as Ajax_InvokeModule, but the target is the first entry of
			// StormCMSSystem.Modules.
			return ObjectHelper.InvokeObject(StormCMSSystem.Modules[0], functionname, parameters);
		}

		[Anthem.Method]
		public object Ajax_GetFormatedTemplate(string templatefile, string parameters)
		{
			// Adding the control to the page before rendering lets it catch up on the page
			// lifecycle and gives it a Page. The rendered HTML is returned as a string to the Ajax
			// caller.
			CMTemplateControl control = new CMTemplateControl();
            control.TemplateFile = templatefile;
            control.FormatParameters = parameters;
            this.Controls.Add(control);
            using (StringWriter w = new StringWriter())
            {
                using (HtmlTextWriter hwriter = new HtmlTextWriter(w))
                {
                    control.RenderControl(hwriter);
                    return w.ToString();
                }
            }
		}

		[Anthem.Method]
		public object Ajax_GetFormatedObject(string objectName, int id, string templatefile)
		{
			CMObjectControl control = new CMObjectControl();
			control.ObjectName = objectName;
			control.ObjectId = id;
			control.TemplateFile = templatefile;
            // Editing of the item and the edit menu are switched off for this Ajax rendering.
            control.AllowEditItem = false;
            control.AllowEditMenu = false;
			this.Controls.Add(control);
			using (StringWriter w = new StringWriter())
			{
				using (HtmlTextWriter hwriter = new HtmlTextWriter(w))
				{
					control.RenderControl(hwriter);
					return w.ToString();
				}
			}
		}

		[Anthem.Method]
		public object Ajax_GetFormatedObjects(string objectName, string filter, string sort, string templatefile)
		{
			// Filter and sort strings are passed unchanged to the list control's DataFilter and
			// DataSort.
			CMObjectListControl control = new CMObjectListControl();
			control.ObjectName = objectName;
			control.DataFilter = filter;
			control.DataSort = sort;
			control.TemplateFile = templatefile;
            control.AllowEditItem = false;
            control.AllowEditMenu = false;
			this.Controls.Add(control);
			using (StringWriter w = new StringWriter())
			{
				using (HtmlTextWriter hwriter = new HtmlTextWriter(w))
				{
					control.RenderControl(hwriter);
					return w.ToString();
				}
			}
		}
		[Anthem.Method]
		public object Ajax_DeleteObject(string objectName, int id, string mac)
		{
			// The MAC is computed over the object name joined to the id, e.g. "Article" and 42
			// give GetSecureMac("Article42"). A mismatch returns an empty string rather than
			// throwing, which sets it apart from "Ok" and from the exceptions below.
			if (mac != StormCMSSystem.GetSecureMac(objectName + id.ToString()))
			{
				return "";
			}
			
			DObject o = StormCMSSystem.Binder.GetObject(objectName, id);
			if (o == null)
			{
				throw new Exception("Object not found.");
			}
			if (o.Delete())
			{
				return "Ok";
			}
			throw new Exception("Object delete error: " + StormCMSSystem.Binder.GetLastMessage());
		}

        /// <summary>
        /// Parses Parameters through StringHelper.SplitDictionary on every call. Returns null when
        /// Parameters is empty or the name is absent.
        /// </summary>
        public string GetPageParam(string name)
        {
            if (string.IsNullOrEmpty(parameters))
                return null;
            Dictionary<string, string> list = StringHelper.SplitDictionary(parameters);
           if(list.ContainsKey(name))
               return list[name];
           return null;
        }

        /// <summary>
        /// OnInit treats a posted event argument with this prefix as a module postback.
        /// </summary>
        public const string ModulePostbackPrefix = "ModulePostback_";
        public string GetModulePostbackScript(Control c, string functionName, params object[] pars)
        {
            return getPostbackScript(c, functionName, ModulePostbackPrefix, pars);
        }

        public string GetCMSModulePostbackScript(Control c, string functionName, params object[] pars)
        {
            // OnInit strips the extra "CMS_" and calls StormCMSSystem.StormModule instead of
            // LastModule.
            return getPostbackScript(c, functionName, "ModulePostback_CMS_", pars);
        }

        /// <summary>
        /// Builds the event argument, stores the parameters in Session under that same string, and
        /// returns the client postback call. OnInit accepts the postback only if that Session entry
        /// exists, so the script must be generated in the same session that posts it.
        /// </summary>
        private string getPostbackScript(Control c, string functionName, string prefix, params object[] pars)
        {
            if (pars.Length == 0)
            {
                // No parameters: the argument is e.g. "ModulePostback_Save", and Session holds one
                // empty string, so the module receives (control, "").
                string argument = string.Format("{0}{1}", prefix, functionName);
                Session[argument] = new object[] { "" };
                return ClientScript.GetPostBackEventReference(c, argument);
            }
            else
                if (pars.Length == 1 && pars[0] is string)
                {
                    // One string: the argument is e.g. "ModulePostback_Save_12". OnInit reads "12"
                    // from the argument, and the module receives the Session copy {"12"} after the
                    // control.
                    string argument = string.Format("{0}{1}_{2}", prefix, functionName, pars[0]);
                    Session[argument] = pars;
                    return ClientScript.GetPostBackEventReference(c, argument);
                }
            else
            {               
                // Other cases: the ToString of every value is concatenated, with ArrayLists
                // flattened and nulls as empty. The result is hashed, so the argument has a fixed
                // shape whatever the values are. Example: (5, "x") hashes "5x".
                string md5 = "";
                foreach (object o in pars)
                {
                    if (o is ArrayList)
                    {
                        foreach (object oo in o as ArrayList)
                        {
                            md5 += oo == null ? "" : oo.ToString();
                        }
                    }
                    else
                    {
                        md5 += o == null ? "" : o.ToString();
                    }
                }

                md5 = GlobalLib.SecurityCrypt.MD5(md5);
                md5 = string.Format("{0}{1}_{2}", prefix, functionName, md5);

                //postedpars ulozim do session
                if (pars.Length == 1 && pars[0] is ArrayList)
                    Session[md5] = (pars[0] as ArrayList).ToArray();
                else
                    Session[md5] = pars;

                return ClientScript.GetPostBackEventReference(c, md5);
            }
        }

		/// <summary>
		/// After the meta control exists, reads and writes go to its Content. Before that they go
		/// to the buffer, which setSeo applies later.
		/// </summary>
		public string MetaDescription
		{
			get { 
				if (metaDescriptionControl != null) 
					return metaDescriptionControl.Content;
				return metaDescription; 
			}
			set { 
				metaDescription = value;
				if (metaDescriptionControl != null)
					metaDescriptionControl.Content = value;
			}
		}

		public string MetaKeywords
		{
			get
			{
				if (metaKeywordsControl != null)
					return metaKeywordsControl.Content;
				return metaKeywords; 
			}
			set
			{
				metaKeywords = value; 
				if (metaKeywordsControl != null)
					metaKeywordsControl.Content = value;
			}
		}

		/// <summary>
		/// Expects checkSeoFields to have run, which OnInit does through setSeo. Splits on commas
		/// without trimming: "a, b" gives {"a", " b"}.
		/// </summary>
		public string[] Keywords
		{
			get
			{
				if (metaKeywordsControl.Content == null)
					return new string[] { "" };
				return metaKeywordsControl.Content.Split(',');
			}
			set
			{
				// A null value is ignored and leaves the current content in place.
				if (value != null)
					metaKeywordsControl.Content = string.Join(",", value);
			}
		}

		public IUserInfo LoggedUser
		{
			get { return StormCMSSystem.LoggedUser; }
		}

		public string Language
		{
			get { return StormCMSSystem.Language; }
		}

		/// <summary>
		/// Matches header meta tags by name, case-insensitively; if a name appears twice, the last
		/// one wins. A missing tag is created and appended to the header, so later calls find it.
		/// </summary>
		private void checkSeoFields()
		{
			foreach (Control c in Header.Controls)
			{
				if (c is HtmlMeta)
				{
					if (((HtmlMeta) c).Name.ToLower() == "description")
						metaDescriptionControl = (HtmlMeta)c;
					if (((HtmlMeta) c).Name.ToLower() == "keywords")
						metaKeywordsControl = (HtmlMeta)c;
				}
			}
			if (metaDescriptionControl == null)
			{
				metaDescriptionControl = new HtmlMeta();
				metaDescriptionControl.Name = "description";
				this.Page.Header.Controls.Add(metaDescriptionControl);
			}
			if (metaKeywordsControl == null)
			{
				metaKeywordsControl = new HtmlMeta();
				metaKeywordsControl.Name = "keywords";
				this.Page.Header.Controls.Add(metaKeywordsControl);
			}
		}
		/// <summary>
		/// The title is rebuilt only when PageTitle is set or Title is empty. With prefix "Site"
		/// and PageTitle "News" it gives "Site - News"; with an empty prefix it gives "News"; with
		/// both PageTitle and Title empty, Title becomes the prefix. A title from markup with no
		/// PageTitle is kept.
		/// </summary>
		private void setSeo()
		{

			if (PageTitle != "" || Title == "")
			{
				if (PageTitle != "" && StormCMSSystem.PageTitlePrefix != "")
				{
					Title = StormCMSSystem.PageTitlePrefix + " - " + PageTitle;
				}
				else
				{
					Title = StormCMSSystem.PageTitlePrefix + PageTitle;
				}
			}

			//nastvaeni metadata
			checkSeoFields();

			// A null buffer leaves whatever content the markup already gave the tag.
			if (metaDescription != null)
				metaDescriptionControl.Content = metaDescription;
			if (metaKeywords != null)
				metaKeywordsControl.Content = metaKeywords;

		}

		protected ScriptManager scriptManager
		{
			get { return ScriptManager.GetCurrent(this.Page); }
		}
        
        protected override void OnInit(EventArgs e)
        {
            // setSeo runs before base.OnInit, so the meta tags exist before child controls
            // initialise.
            setSeo();
            base.OnInit(e);

			// Searches for the placeholder from the innermost master outward through nested
			// masters, and throws if none has the id.
			if (!string.IsNullOrEmpty(templateFile))
			{
				MasterPage m = Master;
				ContentPlaceHolder c = null;
				while (c == null && m != null)
				{
					c = (ContentPlaceHolder) m.FindControl(templatePlaceHolderId);
					m = m.Master;
				}
				if (c == null)
				{
					throw new Exception("Nenalezen placeholder: " + templatePlaceHolderId);
				}
				CMTemplateControl control = new CMTemplateControl();
				control.TemplateFile = templateFile;
				c.Controls.Add(control);
			}

            //browser cache - pro prihlasene uzivatele vzdy vypnuta
            if (LoggedUser != null)
            {
                this.Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);
                this.Response.Cache.SetExpires(DateTime.Now.AddDays(-1));   
            }
            else
            {
                // For anonymous users, OutputCacheDuration is read as minutes and must parse as an
                // integer; e.g. "10" lets the server cache the response for ten minutes.
                if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings.Get("OutputCacheDuration")))
                {
                    this.Response.Cache.SetExpires(DateTime.Now.AddMinutes(Convert.ToInt32(WebConfigurationManager.AppSettings.Get("OutputCacheDuration"))));
                    this.Response.Cache.SetCacheability(System.Web.HttpCacheability.Server);
                    this.Response.Cache.SetValidUntilExpires(true);
                }
            }


            string serverpath = Server.MapPath("~/js/jquery/");
		    // An empty or "-" JSVersion disables the bundle. Version "12" loads "all-min12.js", or
		    // "all12.js" in debug mode.
		    if (StormCMSSystem.Settings != null && !string.IsNullOrEmpty(StormCMSSystem.Settings[CMSSettings.SettingsType.JSVersion]) && StormCMSSystem.Settings[CMSSettings.SettingsType.JSVersion] != "-")
		    {               
		        string scriptName = "all-min" + StormCMSSystem.Settings[CMSSettings.SettingsType.JSVersion] + ".js";

                if (StormCMSSystem.Debug)
                    scriptName = "all" + StormCMSSystem.Settings[CMSSettings.SettingsType.JSVersion] + ".js";

                if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings.Get("JavascriptCDN")))
                {
                    string altscriptsrc;                   

                    // The application path is put into the CDN URL only when the site is not at
                    // the root.
                    if (!string.IsNullOrEmpty(this.Request.ApplicationPath) && this.Request.ApplicationPath.Trim() != "/")
                    {
                        altscriptsrc = string.Format("{0}/{1}/js/jquery/min/{2}", WebConfigurationManager.AppSettings.Get("JavascriptCDN"), this.Request.ApplicationPath, scriptName);
                    }
                    else
                    {
                        altscriptsrc = string.Format("{0}/js/jquery/min/{1}", WebConfigurationManager.AppSettings.Get("JavascriptCDN"),  scriptName);
                    }
                    ClientScript.RegisterClientScriptInclude(scriptName, altscriptsrc);
                }
                else
                {
                    // Replace collapses the double slash produced at the root: "/" +
                    // "/js/jquery/min/..." becomes "/js/jquery/min/...".
                    ClientScript.RegisterClientScriptInclude(scriptName, (this.Request.ApplicationPath + "/js/jquery/min/" + scriptName).Replace("//", "/"));
                }
		        
		    }

            // A message stored in Session is shown once on the next page and then cleared.
            if (Session["ClientMessageObject"] != null)
            {
                ClientMessageObject o = (ClientMessageObject) Session["ClientMessageObject"];
                StormCMSSystem.AddClientMessage(this, o.Message, "", o.Timeout, "");
                Session["ClientMessageObject"] = null;
            }

            if (Request["AppRequest"] != null && Request["AppRequest"] != "")
            {
                // The query value must be a valid Guid, or the Guid constructor throws. Unknown
                // requests are ignored.
                AppRequest req = StormCMSSystem.GetAppRequest(new Guid(Request["AppRequest"]));
                if(req!=null)
                {
                    if (StormSystem.LoggedUser == null)
                        Response.Redirect("Default.aspx");
                        
                    PopupControl popup = new PopupControl();
                    this.Form.Controls.Add(popup);
                    string url = Request.Url.AbsoluteUri;
                    switch (req.Type)
                    {
                        case AppRequestType.System:
                            popup.Controls.Add(new DSystemControl());
                            popup.Show();
                            break;
                        case AppRequestType.Login:
                            LoginControl login = new LoginControl();
                            // Design versions 2 and 3 choose the user object name; any other
                            // version raises an exception and ends OnInit.
                            switch (StormCMSSystem.SystemDesignVersion)
                            { 
                                case 2:
                                    login.ObjectName = "SC01_User";
                                    break;
                                case 3:
                                    login.ObjectName = "SD21_User";
                                    break;
                                default:
                                    StormCMSSystem.ThrowException(string.Format("Nepodporovaná verze designu (verze: {0})", StormCMSSystem.SystemDesignVersion));
                                    return;
                            }
                            login.UserNameProperty = "Username";
                            login.PasswordProperty = "Password";
                            // Redirects back to the current URL cut just before "AppRequest", e.g.
                            // "page.aspx?x=1&AppRequest=…" becomes "page.aspx?x=1&".
                            login.RedirectPage = url.Substring(0, url.IndexOf("AppRequest"));
                            popup.Controls.Add(login);
                            popup.Show();
                            break;
                    }
                }
            }

            if (actionsEnabled && Request["cm_action"] != null && Request["cm_action"] != "")
            {
                // Actions starting with "cm_" or "ajax_" (in any case) go to CMSHandler. Any other
                // action needs a logged-in user, except "login", and opens the system control in a
                // popup.
                if (Request["cm_action"].ToLower().StartsWith("cm_") || Request["cm_action"].ToLower().StartsWith("ajax_"))
                    CMSHandler.ProcessRequestStatic(this.Context);
                else
                {
                    if (StormSystem.LoggedUser == null && Request["cm_action"] != "login")
                        Response.Redirect("~/", true);
                    PopupControl popup = new PopupControl();
                    this.Form.Controls.Add(popup);
                    popup.Controls.Add(new DSystemControl());
                    popup.Show();
                }

            }

			// The event argument is read straight from the form because module postbacks are
			// dispatched here in OnInit, before the normal postback event stage.
			string eventArgument = Request.Form[postEventArgumentID];

            //pokud probiha postback a je data Postback_ a je to postback na modul, který stránka vydala...
            if (IsPostBack &&
                !string.IsNullOrEmpty(eventArgument) && 
                eventArgument.StartsWith(ModulePostbackPrefix) && Session[eventArgument] != null)
            {
                // Example: "ModulePostback_CMS_Save_12" gives cmsModule true, functionName "Save"
                // and param "12". The split is at the first underscore, so the function name
                // cannot contain one.
                string functionName = eventArgument.Substring(ModulePostbackPrefix.Length);
                bool cmsModule = false;
                if (functionName.StartsWith("CMS_"))
                {
                    cmsModule = true;
                    functionName = functionName.Substring(4);
                }
                string param = "";
                if (functionName.Contains("_"))
                {
                    param = functionName.Substring(functionName.Split('_')[0].Length + 1);                   
                    functionName = functionName.Split('_')[0];
                }

				// The control that raised the postback is looked up by its posted id; the page is
				// used if the id is absent or not found.
				string src = Page.Request.Form[postEventSourceID];
				Control c = this;
				if (!string.IsNullOrEmpty(src))
				{
					c = StormCMSSystem.FindControlRecursive(Page, src);
					if (c == null)
						c = this;
				}
                object sourceModule = StormCMSSystem.LastModule;
                if (cmsModule)
                    sourceModule = StormCMSSystem.StormModule;

                object[] pars = new object[] { c, param };

                // The outer condition already requires this Session entry, so the module receives
                // the source control followed by the stored parameters, e.g. (control, "") for a
                // call without parameters.
                if (Session[eventArgument] != null)
                {                    
                    List<object> source = new List<object>();
                    source.Add(c);
                    source.AddRange((object[])Session[eventArgument]);
                    pars = source.ToArray();
                }
                ObjectHelper.InvokeObject(sourceModule, functionName, pars);
                
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // Registering with Anthem is what lets the client call the [Anthem.Method] members of
            // this page.
            Anthem.Manager.Register(this);
            if (disableBrowserCache)
            {
                Response.Cache.SetCacheability(HttpCacheability.NoCache);
                Response.Cache.SetNoStore();
            }
            try
            {
                // Creates the shared cache entry if it is missing, so the dependency below always
                // has something to depend on.
                if (System.Web.HttpContext.Current.Cache[CacheKey] == null)
                {
                    System.Web.HttpContext.Current.Cache[CacheKey] = System.DateTime.UtcNow.ToString();
                }
                this.Response.AddCacheItemDependency(CacheKey);
            }
            catch (Exception ex)
            {
                // Rethrown as a SystemException carrying only the original message.
                throw new System.SystemException(ex.Message);   
            }
            
            base.OnLoad(e);

			// Runs only when a handler is attached. Handlers can change PageTitle or the meta
			// buffers, and setSeo then reapplies them unless a handler set Cancel.
			if (OnSetSeo != null)
			{
				DObjectEventArgs a = new DObjectEventArgs(null);
				OnSetSeo(this, a);
				if (!a.Cancel)
					setSeo();
			}
        }

        /// <summary>
        /// Keys are separated by ';'. "*" reinserts CacheKey as non-removable with no expiry, which
        /// invalidates every response that depends on it. Any other key is removed from the
        /// application Cache and, as a path, from the output cache. RemoveOutputCacheItem rejects
        /// paths that are not absolute virtual paths; that error is caught and logged only in debug
        /// mode.
        /// </summary>
        public static void ClearCache(string keys)
        {
            if (HttpContext.Current != null && HttpContext.Current.Cache != null && !string.IsNullOrEmpty(keys))
            {
                foreach (string key in keys.Split(";".ToCharArray(),StringSplitOptions.RemoveEmptyEntries))
                {
                    if (key == "*")
                    {
                        HttpContext.Current.Cache.Insert(CacheKey, DateTime.Now, null, System.DateTime.MaxValue, TimeSpan.Zero, CacheItemPriority.NotRemovable, null);
						if (StormCMSSystem.Debug)
							StormCMSSystem.LogToSession("Clear all cache ");
                    }
                    else
                    {
                        HttpContext.Current.Cache.Remove(key);
						try
						{
							HttpResponse.RemoveOutputCacheItem(key);
						}
						catch (Exception e)
						{
							if (StormCMSSystem.Debug)
								StormCMSSystem.LogToSession(string.Format("Error Clear cache '{0}' : {1} - {2}", key, e.Message, e.StackTrace));
						}

						if (StormCMSSystem.Debug)
							StormCMSSystem.LogToSession(string.Format("Clear cache '{0}'", key));
                    }
                    
                }
            }
        }

        /// <summary>
        /// The HTML is appended to the header as a literal, without encoding.
        /// </summary>
        public void AddToHead(string html)
        {
            Header.Controls.Add(new LiteralControl(html));
        }
    }
}
