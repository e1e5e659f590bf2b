/*
 * Builds the admin page body inside one "admin-wrapper" div and picks its content during OnInit
 * from request parameters. An "apprequest" GUID takes precedence over everything else and shows a
 * task for that stored request. Otherwise "cm_action" selects one of these: a login or logout, a
 * multi-file upload form, a list, a task screen with a menu, a main list and a slave list, an
 * object detail, the administration or rights editors, or the system menu frame. The return URL in
 * urlReferrer is settled before that switch and feeds the upload back button, the upload-complete
 * script and the login redirect. On the task screen the slave list follows the main list's
 * selection through mainSelectedObjectChanged.
 */
namespace StormCMS.Controls {
    using System;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using System.IO;

    using EvnoTia;
    using DynamicObjects;
    
    [ViewStateAttribute]
    public class DSystemControl : ViewStateAttributeControl {
        /// <summary>
        /// Return target for the upload back button, the upload-complete script and the login
        /// redirect; stays "/" when there is no referrer and no accepted backURL.
        /// </summary>
        [ViewStateField]
        string urlReferrer = "/";
        /// <summary>
        /// Created only by the "task" action when slaves are not disabled; otherwise it stays null,
        /// which mainSelectedObjectChanged checks for.
        /// </summary>
        protected DObjectSlaves slavesControl;
        /// <summary>
        /// Set by createList for the "list" and "task" actions only.
        /// </summary>
        protected DObjectListControl mainListControl;

        protected HtmlGenericControl dSystemMainDiv;

        /// <summary>
        /// Disables the slaves from page
        /// </summary>
        public bool DisableSlaves {
            get {
                // True only when the parameter is present, non-empty and parses as a boolean;
                // Convert.ToBoolean accepts "true" or "false" in any case and throws
                // FormatException on other text such as "1".
                return Page.Request["DisableSlaves"] != null && Page.Request["DisableSlaves"] != "" && Convert.ToBoolean(Page.Request["DisableSlaves"]);
            }
        }

        #region Page events
        protected override void OnInit(EventArgs e) {
            base.OnInit(e);

            // The wrapper is added first, so every branch, including the early returns, still
            // renders it.
            dSystemMainDiv = new HtmlGenericControl("div");
            dSystemMainDiv.Attributes["class"] = "admin-wrapper";
            Controls.Add(dSystemMainDiv);

            // download request
            if (Page.Request["apprequest"] != null) { // task control for App download
                // new Guid throws on a malformed value; an unknown id, or a request whose type is
                // not Task, leaves the wrapper empty.
                AppRequest requ = StormCMSSystem.GetAppRequest(new Guid(Page.Request["apprequest"]));
                if (requ != null) {
                    switch (requ.Type) {
                        case AppRequestType.Task:
                            dSystemMainDiv.Controls.Add(new DObjectTask(requ));
                            break;
                    }
                }
                // Returning here skips the id, referrer and cm_action handling, so an apprequest
                // wins over any cm_action in the same URL.
                return;
            }


            // -1 stands for no record and reaches DObjectDetail.ObjectId unchanged when "id" is
            // missing; a non-numeric id makes Convert.ToInt32 throw.
            int selectedKey = -1;
            if (Page.Request["id"] != null) selectedKey = Convert.ToInt32(Page.Request["id"]);
            // The referrer is taken only on the first request, because on a postback it would be
            // this page itself.
            if (!Page.IsPostBack && Page.Request.UrlReferrer != null) urlReferrer = Page.Request.UrlReferrer.ToString();
            // An explicit backURL overrides the referrer only when isSafeBackUrl accepts it; a
            // rejected one leaves the referrer in place.
            if (Page.Request["backURL"] != null && isSafeBackUrl(Page.Request["backURL"])) urlReferrer = Page.Request["backURL"];
            
            if (Page.Request["cm_action"] != null) {
                // The action is lower-cased, so "List" and "LIST" both match "list"; an unknown
                // action renders only the wrapper.
                switch (Page.Request["cm_action"].ToLower()) {
                    #region multiFileUpload
                    case "multifileupload":
                        // Fallback markup used when neither the file nor the embedded resource can
                        // be read, since the catch below swallows any error.
                        string multiFileUploadTemplate = "<div class=\"multiFileUpload\">{MultiFileUpload}</div>";
                        try {
                            // A template file in the site's AdminTemplates folder takes precedence
                            // over the one embedded in the assembly.
                            string templatePath = Page.MapPath("~/AdminTemplates/MultiFileUpload.html");
                            if (System.IO.File.Exists(templatePath)) {
                                multiFileUploadTemplate = System.IO.File.ReadAllText(templatePath);
                            } else {
                                multiFileUploadTemplate = StormCMSSystem.GetResource(typeof(CMSResources), "StormCMS.AdminTemplates.MultiFileUpload.html");
                            }
                        } catch { }

                        // Supplies a server placeholder for the MultiFileUpload name and a back
                        // button for EditButtons. The URL is JavaScript-encoded with quotes and
                        // then attribute-encoded, so it stays a string literal inside onclick.
                        multiFileUploadTemplate = StormCMSSystem.FormatTemplate(this, multiFileUploadTemplate,
                            new string[] { "MultiFileUpload", 
                                "EditButtons",
                            },
                            new object[] { 
                                "<asp:PlaceHolder id=\"multiFileUpload\" runat=\"server\" />",
                                "<input type=\"button\" class=\"dobjectDetailButton_back\" value=\"Zpět\" onclick=\"document.location=" + System.Web.HttpUtility.HtmlAttributeEncode(System.Web.HttpUtility.JavaScriptStringEncode(urlReferrer, true)) + "\" />", 
                       
                            }).TrimEnd(null);
                        // Gives ParseControl the application root as the virtual path that the
                        // parsed markup is resolved against.
                        AppRelativeVirtualPath = "~/";
                        Control con = ParseControl(multiFileUploadTemplate, true);
                        if (con != null) {
                            dSystemMainDiv.Controls.Add(con);
                            // The uploader is attached only if the parsed template contains the
                            // "multiFileUpload" placeholder; a custom template without it renders
                            // with no uploader.
                            Control multiFileUploadControl = StormCMSSystem.FindControlRecursive(con, "multiFileUpload");
                            if (multiFileUploadControl != null) {
                                FlashUpload upload = new FlashUpload();
                                upload.UploadPage = Page.Request["UploadPage"];
                                if (Page.Request["FileTypes"] != null) upload.FileTypes = Page.Request["FileTypes"];
                                if (Page.Request["FileTypeDescription"] != null) upload.FileTypeDescription = Page.Request["FileTypeDescription"];
                                // Only QueryParameters is URL-decoded here; UploadPage and the
                                // file type values go to the uploader as received.
                                if (Page.Request["QueryParameters"] != null) upload.QueryParameters = Server.UrlDecode(Page.Request["QueryParameters"]);
                                upload.OnUploadComplete = "UploadComplete()";
                                // Registers the UploadComplete function named in OnUploadComplete
                                // above; when the uploads finish it sends the browser back to
                                // urlReferrer.
                                Page.ClientScript.RegisterClientScriptBlock(GetType(), "FileCompleteUpload", "function UploadComplete(){document.location=" + System.Web.HttpUtility.JavaScriptStringEncode(urlReferrer, true) + ";};", true);

                                multiFileUploadControl.Controls.Add(upload);
                            }
                        }
                        break;
                    #endregion
                    case "reload":
                        // Reloads the system, drops the session and redirects. Redirect with true
                        // ends the response, so the break after it is never reached.
                        StormCMSSystem.Reload();
                        Page.Session.Abandon();
                        Page.Response.Redirect("/", true); //default page
                        break;
                    case "login":
                        CMLoginControl loginControl = new CMLoginControl();

                        // If the referrer is itself the login action, returning there would show
                        // the login form again, so the redirect goes to the default page instead;
                        // ToUpper makes the check case-insensitive.
                        if (!IsPostBack && urlReferrer.ToUpper().Contains("CM_ACTION=LOGIN")) loginControl.RedirectUrl = "~/Default.aspx";
                        else loginControl.RedirectUrl = System.Web.HttpUtility.UrlDecode(this.urlReferrer);

                        // A non-empty backUrl overrides both choices above.
                        if (!string.IsNullOrEmpty(Request["backUrl"])) {
                            loginControl.RedirectUrl = System.Web.HttpUtility.UrlDecode(Request["backUrl"]);
                        }
                        
                        dSystemMainDiv.Controls.Add(loginControl);
                        break;
                    case "logout":
                        StormCMSSystem.Logout();
                        Page.Response.Redirect("/", true); //default page
                        break;
                    #region List
                    case "list":
                        // When CheckSecureRequest rejects the raw URL, the method returns and only
                        // the empty wrapper is rendered.
                        if (!StormCMSSystem.CheckSecureRequest(Page.Request.RawUrl)) return;
                        
                        // The list, task and detail actions all need ObjectName and throw when it
                        // is missing.
                        if (Page.Request["ObjectName"] == null) throw new Exception("DSystem list musí mít definován 'ObjectName'");

                        createList();
                        break;
                    #endregion
                    #region Task
                    case "task":
                        if (!StormCMSSystem.CheckSecureRequest(Page.Request.RawUrl)) return;

                        if (Page.Request["ObjectName"] == null) throw new Exception("DSystem task musí mít definován 'ObjectName'");

                        // The menu is added before createList so it renders above the list; it
                        // gets its DataControl only once createList has created mainListControl.
                        TaskMenu taskMenu = new TaskMenu();
                        taskMenu.ObjectName = Page.Request["ObjectName"];
                        dSystemMainDiv.Controls.Add(taskMenu);
                        dSystemMainDiv.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div>"));

                        createList();
                        taskMenu.DataControl = mainListControl;

                        // With slaves disabled slavesControl stays null, and selection changes in
                        // the main list then update nothing.
                        if(DisableSlaves) break;

                        slavesControl = new DObjectSlaves();
                        slavesControl.PageSize = 10;
                        slavesControl.ObjectName = taskMenu.ObjectName;
                        // The initial parent key is the list's selected key, taken from
                        // MainSelectedKey when that is given; later selections reach the slave
                        // list through mainSelectedObjectChanged.
                        slavesControl.ParentObjectKey = mainListControl.SelectedKey;
                        slavesControl.ActionType = "task";
                                                
                        dSystemMainDiv.Controls.Add(slavesControl);
                        break;
                    #endregion
                    #region Detail
                    case "detail":
                        if (!StormCMSSystem.CheckSecureRequest(Page.Request.RawUrl)) return;
                        
                        if (Page.Request["ObjectName"] == null) throw new Exception("DSystem detail musí mít definován 'ObjectName'");

                        DObjectDetail detail = new DObjectDetail();
                        detail.ObjectName = Page.Request["ObjectName"];
                        if (Page.Request["variant"] != null) detail.DetailVariant = Page.Request["variant"];
                        detail.ObjectId = selectedKey;
                        // These optional values are URL-decoded once more after the request's own
                        // decoding; variant and BinderName are passed through as received.
                        if (Page.Request["NewValues"] != null) detail.NewValues = Page.Server.UrlDecode(Page.Request["NewValues"].ToString());
                        if (Page.Request["fields"] != null) detail.Fields = Page.Server.UrlDecode(Page.Request["fields"]);
                        if (Page.Request["captions"] != null) detail.Captions = Page.Server.UrlDecode(Page.Request["captions"]);
                        if (Page.Request["detailcaption"] != null) detail.DetailCaption = Page.Server.UrlDecode(Page.Request["detailcaption"]);
                        if (Page.Request["BinderName"] != null) detail.BinderName = Page.Request["BinderName"];

                        dSystemMainDiv.Controls.Add(detail);
                        break;
                    #endregion
                    #region Admin
                    case "admin":
                        dSystemMainDiv.Controls.Add(new Administration());
                        break;
                    #endregion
                    #region Rights
                    case "rights":
                        RightsControl rights = new RightsControl();
                        dSystemMainDiv.Controls.Add(rights);
                        break;
                    #endregion
                    #region System
                    case "system":
                        // The frame is written as HTML fragments split across literal controls.
                        // This one leaves the footer and mainMenu divs open, the menu is added
                        // inside them, and the next literals close them, so the order of the Add
                        // calls must be kept.
                        dSystemMainDiv.Controls.Add(new LiteralControl("<div class=\"mainHeader\"><img class=\"logo-admin\" src=\"admin-img/admin-logo.png\" alt=\"STORM CMS\" /><div class=\"loginInfo\">" + StormCMSSystem.LoggedUserInfo + "</div></div>" +
                            "<div class=\"main\">" +
                            "</div><div class=\"footer\"><div id=\"mainMenu\" class=\"mainMenu\">"));

                        SystemMenu menu = new SystemMenu();
                        // Without systemMenu the menu keeps its default TreeID.
                        if (Page.Request["systemMenu"] != null) menu.TreeID = Convert.ToInt32(Page.Request["systemMenu"]);
                        menu.ID = "mainSystemMenu";
                        dSystemMainDiv.Controls.Add(menu);

                        dSystemMainDiv.Controls.Add(new LiteralControl("</div><div class=\"reload\">"));
                        // The administration and reload links appear only in debug mode, and each
                        // link goes through GetSecureReqest.
                        if (StormCMSSystem.Debug)
                            dSystemMainDiv.Controls.Add(new LiteralControl("<a href=\"" + StormCMSSystem.GetSecureReqest("DSystem.aspx?cm_action=admin") + "\" >Administrace</a>" + "|" +
                                "<a href=\"" + StormCMSSystem.GetSecureReqest("DSystem.aspx?cm_action=reload") + "\" >Reload</a>"));

                        dSystemMainDiv.Controls.Add(new LiteralControl("</div></div>"));
                        break;
                    #endregion
                }
            }
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
        }
        #endregion

        /// <summary>
        /// Builds the main list for ObjectName. Fields, Filter and Sort each come from the request
        /// when present and otherwise from the definition's TaskFields, TaskFilter and TaskSort
        /// parameters. For example, a request with Sort=Name and no Fields sorts by "Name" and
        /// shows the definition's TaskFields. The selection handler is attached after the list is
        /// added to the wrapper.
        /// </summary>
        private void createList() {
            mainListControl = new DObjectListControl();
            mainListControl.AllowDetail = true;
            mainListControl.PageSize = 10;
            mainListControl.ObjectName = Page.Request["ObjectName"];
            DObjectDefinition def = StormSystem.Binder.GetDefinition(mainListControl.ObjectName);

            if (Page.Request["Fields"] != null) mainListControl.Fields = Page.Request["Fields"];
            else mainListControl.Fields = def.Parameters["TaskFields"];

            if (Page.Request["Filter"] != null) mainListControl.Filter = Page.Request["Filter"];
            else mainListControl.Filter = def.Parameters["TaskFilter"];

            if (Page.Request["Sort"] != null) mainListControl.Sort = Page.Request["Sort"];
            else mainListControl.Sort = def.Parameters["TaskSort"];

            if (Page.Request["CSSClass"] != null) mainListControl.CSSClass = Page.Request["CSSClass"];

            // Top and MainSelectedKey are parsed with Convert.ToInt32 and throw on non-numeric
            // text.
            if (Page.Request["Top"] != null) mainListControl.Top = Convert.ToInt32(Page.Request["Top"]);

            if (Page.Request["MainSelectedKey"] != null) mainListControl.SelectedKey = Convert.ToInt32(Page.Request["MainSelectedKey"]);
            dSystemMainDiv.Controls.Add(mainListControl);
            mainListControl.OnSelectedObjectChanged += new DSelectedObjectChanged(mainSelectedObjectChanged);
        }

        private static bool isSafeBackUrl(string url) {
            string s = new string(Array.FindAll(url.ToCharArray(), c => !char.IsWhiteSpace(c) && !char.IsControl(c)));
            int colon = s.IndexOf(':');
            if (colon < 0) return true;
            int stop = s.IndexOfAny(new char[] { '/', '?', '#' });
            if (stop >= 0 && stop < colon) return true;
            string scheme = s.Substring(0, colon).ToLowerInvariant();
            return scheme == "http" || scheme == "https";
        }

        /// <summary>
        /// Runs when the main list's selection changes: it points the slave list at the newly
        /// selected object's primary key and rebinds it. It does nothing when there is no slave
        /// list.
        /// </summary>
        private void mainSelectedObjectChanged(object sender, DSelectedObjectChangedEventArgs e){
            if (slavesControl != null) {
                slavesControl.ParentObjectKey = e.NewObject.PrimaryKey;
                slavesControl.DataBind();
            }                
        }


        
    }
}
