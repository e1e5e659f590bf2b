using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using EvnoTia;
using System.IO;
using System.Reflection;


using DynamicObjects;
using StormCMS.Controllers;
using System.Web;
using GlobalLib;

namespace StormCMS.Controls
{
    /// <summary>
    /// Base control rendering data through an NVelocity template.
    /// </summary>
    public class NVControl : ViewStateAttributeControl
    {

        protected string template;


        #region fields
        protected string templateFile = "";
        protected string templateString = "";
        string binderName = "";
        protected string redirectUrl = "";
        protected string dataFilter = "";
        protected int dataCount = 0;
        protected string dataSort = "";
        protected string objectName = "";
        protected Dictionary<string, object> formats = new Dictionary<string, object>();

        protected bool moduleKeyRequired = false;
        protected string moduleKey="";
        private StormDBDataBinder binder;

        protected bool createOnLoad = false;        

        #endregion

        #region properties

        /// <summary>
        /// Gets or sets the name of the object.
        /// </summary>
        /// <value>The name of the object.</value>
        public string ObjectName
        {
            get { return objectName; }
            set { objectName = value; }
        }

        /// <summary>
        /// Gets or sets the data filter.
        /// </summary>
        /// <value>The data filter.</value>
        public string DataFilter
        {
            get { return dataFilter; }
            set { dataFilter = value; }
        }
        /// <summary>
        /// Gets or sets the data count.
        /// </summary>
        /// <value>The data count.</value>
        public int DataCount
        {
            get { return dataCount; }
            set { dataCount = value; }
        }
        
        /// <summary>
        /// Gets or sets the data sort.
        /// </summary>
        /// <value>The data sort.</value>
        public string DataSort
        {
            get { return dataSort; }
            set { dataSort = value; }
        }
        /// <summary>
        /// Gets or sets the redirect URL.
        /// </summary>
        /// <value>The redirect URL.</value>
        public string RedirectUrl
        {
            get { return redirectUrl; }
            set { redirectUrl = value; }
        }

        /// <summary>
        /// Gets or sets the binder.
        /// </summary>
        /// <value>The binder.</value>
        public StormDBDataBinder Binder
        {
            get
            {
                if (binder != null) return binder;
                // Resolution order: an explicitly set binder, then a named binder if registered,
                // then the system default; an unknown name silently falls back to the default.
                if (this.binderName != "" && StormSystem.Binders.ContainsKey(this.binderName)) return StormSystem.Binders[this.binderName];
                return StormSystem.Binder;
            }
            set
            {
                binder = value;
            }
        }
        /// <summary>
        /// Gets or sets the name of the binder.
        /// </summary>
        /// <value>The name of the binder.</value>
        public string BinderName
        {
            get { return binderName; }
            set { binderName = value; }
        }

        /// <summary>
        /// Gets or sets the module key.
        /// </summary>
        /// <value>The module key.</value>
        public string ModuleKey
        {
            get { return moduleKey; }
            set { moduleKey = value; }
        }

        /// <summary>
        /// Gets or sets the template file.
        /// </summary>
        /// <value>The template file.</value>
        public string TemplateFile
        {
            get { return templateFile; }
            set { templateFile = value; }
        }

        /// <summary>
        /// Gets or sets the template.
        /// </summary>
        /// <value>The template.</value>
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public string Template
        {
            get { return template; }
            set { template = value; }
        }
        /// <summary>
        /// Gets or sets the template string.
        /// </summary>
        /// <value>The template string.</value>
        public string TemplateString
        {
            get { return templateString; }
            set { templateString = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [module key required].
        /// </summary>
        /// <value><c>true</c> if [module key required]; otherwise, <c>false</c>.</value>
        public bool ModuleKeyRequired
        {
            get { return moduleKeyRequired; }
            set { moduleKeyRequired = value; }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether [create on load].
        /// </summary>
        /// <value><c>true</c> if [create on load]; otherwise, <c>false</c>.</value>
        public bool CreateOnLoad
        {
            get { return createOnLoad; }
            set { createOnLoad = value; }
        }
        #endregion

        #region functions

        /// <summary>
        /// Gets the default template.
        /// </summary>
        /// <returns></returns>
        protected virtual string getDefaultTemplate()
        {
            return "";
        }

        /// <summary>
        /// Creates the control.
        /// </summary>
        protected virtual void createControl()
        {
            // Controls that need a module key fail hard rather than render unfiltered data.
            if (this.moduleKeyRequired && this.moduleKey == "")
                throw new Exception("Není definován 'ModuleKey'");            

            string templateData = getTemplate();
            // createControl may run only once per instance; a second run would throw on the
            // duplicate dictionary keys.
            this.formats.Add("isAdmin", StormCMSSystem.HasEditorRights(null, this.objectName, moduleKey));            
            if (this.objectName != "")
            {
                ISelect sel = getSelect(Binder[this.objectName],"");
                formats.Add("list", sel.Objects);
                // "obj" is set only when there is at least one row, so templates must handle its
                // absence.
                if (sel.Objects.Count > 0)
                {
                    formats.Add("obj", sel.Objects[0]);
                }
            }
            
            Controls.Add(createTemplateControl(templateData, this.formats));
        }

        /// <summary>
        /// Raises the <see cref="E:System.Web.UI.Control.Init"/> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs"/> that contains the event data.</param>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // CreateOnLoad defers building to Load, when property values set later in the
            // lifecycle are available.
            if (!createOnLoad) createControl();
        }

        /// <summary>
        /// Raises the <see cref="E:System.Web.UI.Control.Load"/> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs"/> that contains the event data.</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (createOnLoad) createControl();
        }

        #region getSelect
        protected virtual ISelect getSelect(ISelect sel, string defaultSort)
        {
            
            // A DataCount of 0 or less means no row limit.
            if (dataCount > 0)
                sel = sel.Top(dataCount);
            if (dataFilter != "")
                sel = sel.Where(dataFilter);
            if (moduleKey != "" && moduleKeyRequired)
            {
                // The module key column is assumed to share the first five characters of the
                // object name, e.g. "WM02_Article" gives "WM02_ModuleKey".
                sel = sel.Where(sel.Definition.Name.Substring(0, 5) + "ModuleKey='" + moduleKey + "'");
            }

            // An explicit DataSort overrides the subclass default; a null or empty default leaves
            // the order unset.
            if (dataSort != "")
                sel = sel.Order(dataSort);
            else if (defaultSort != "" && defaultSort != null) sel = sel.Order(defaultSort);
           
            return sel;
        }
        #endregion

        #region getTemplate
        /// <summary>
        /// Sources are tried in order: template file, inline Template, TemplateString, then the
        /// default; each is used only if the earlier ones gave an empty string.
        /// </summary>
        protected virtual string getTemplate()
	    {
            string templateData = "";
            if (this.templateFile != "")
            {
                templateData = StormCMSSystem.GetFileContent(templateFile,true);               
            }

            if (template != null && templateData == "")
            {
                templateData = template;
            }

            if (templateData == "")
            {
                templateData = this.templateString;
            }
            if (templateData == "")
                return getDefaultTemplate();
            
            return templateData;
	    }
        #endregion

        /// <summary>
        /// Creates the template control.
        /// </summary>
        /// <param name="templateContent">Content of the template.</param>
        /// <param name="formats">The formats.</param>
        /// <returns></returns>
        protected Control createTemplateControl(string templateContent, Dictionary<string, object> formats)
        {
            Control templateControl = null;
            try
            {
                // Existing keys are kept, so a caller can supply its own sender or request.
                if (!formats.ContainsKey("sender"))
                {
                    formats.Add("sender", this);
                }
                if (!formats.ContainsKey("request"))
                {
                    formats.Add("request", HttpContext.Current.Request);
                }
                templateContent = StormCMSSystem.FormatNVTemplate(templateContent, formats);
                // Setting the path to the application root lets relative paths in the parsed
                // markup resolve there.
                AppRelativeVirtualPath = "~/";
                templateControl = ParseControl(templateContent,true);
            }
            catch (Exception exc)
            {
                // Template errors are rendered in place instead of failing the page; the stack
                // trace is shown only in debug mode.
                if (StormCMSSystem.Debug)
                    return new LiteralControl("Chyba šablony: " + exc.Message + " - " + exc.StackTrace);
                else return new LiteralControl("Chyba šablony: " + exc.Message);
            }
            return templateControl;
        }

        /// <summary>
        /// Get's Default nv template resource
        /// </summary>
        /// <param name="resourceName"></param>
        /// <returns></returns>
        protected string getDefaultResourceTemplate(string resourceName)
        {
            // A file under DefaultTemplates in the site overrides the embedded resource of the
            // same name.
            const string prefix = "DefaultTemplates/";
            string filename = prefix + resourceName;
            filename = HttpContext.Current.Server.MapPath(filename);
            if (System.IO.File.Exists(filename))
                return System.IO.File.ReadAllText(filename);

            return StormCMSSystem.GetResource(typeof(CMSResources),"StormCMS.DefaultTemplates." + resourceName);
        }
        #endregion


        /// <summary>
        /// Gets the detail href.
        /// </summary>
        /// <param name="objectId">The object id.</param>
        /// <param name="newValues">The new values.</param>
        /// <returns></returns>
        public string GetDetailHref(string objectId, string newValues)
        {
            return StormCMSSystem.GetDetailHref(this.objectName, objectId,newValues,"",this.moduleKey,this.binderName,"",this.Page);
        }
    }
}
