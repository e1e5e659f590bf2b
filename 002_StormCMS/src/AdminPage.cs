/*
 * Gives admin pages a shared base that checks access, picks the admin master page and fills the
 * header and menu controls before the page renders. OnPreInit runs first and may swap the master
 * page to a site-specific copy at /admin_site. OnInit then handles logout, sends users without
 * admin access to the login page, and fills the optional controls found by id. The admin menu is
 * built from menu.xml, again preferring the /admin_site copy when it exists.
 */
using System.Web.UI;
using System;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data;
using System.IO;
using System.Web;
using StormCMS.Properties;
using EvnoTia;
using DynamicObjects;
using System.Xml.Xsl;

namespace StormCMS
{
    public class AdminPage : StormCMSPage, IPostBackEventHandler
    {
        /// <summary>
        /// Semicolon-separated group names, split with empty entries removed, so
        /// "Administrators;Managers;" yields two groups and the trailing semicolon is harmless.
        /// </summary>
        private string adminGroups="Administrators;Managers;";
        /// <summary>
        /// When this is empty, OnInit redirects to the current URL with cm_action=login instead of
        /// transferring here.
        /// </summary>
        private string loginUrl="/admin/Login.aspx";
        public string AdminGroups
        { 
            get { return adminGroups ;}
            set { adminGroups = value; } 
        }

        public string LoginUrl
        {
            get { return loginUrl; }
            set { loginUrl = value; }
        }

		public AdminPage()
		{

		}
		protected override void OnPreInit(EventArgs e)
		{
			base.OnPreInit(e);
			if(MasterPageFile != null)
			{

				// The resolved URL is lowercased so the match below ignores case.
				string master=this.Page.ResolveUrl(MasterPageFile).ToLower();
				if (master.Contains("/admin/admin.master"))
				{
					master = "/admin_site/Admin.master";
					// The site-specific master is used only if the file exists on disk; otherwise
					// the stock /admin master is used.
					if (File.Exists(Server.MapPath(master)))
					{
						MasterPageFile = master;
					}
					else
					{
						MasterPageFile = "/admin/Admin.master";
					}
				}
			}
		
		}

		/// <summary>
		/// A logged user's non-empty language overrides the system language; with no user or an
		/// empty value, the system language is returned.
		/// </summary>
		public static string AdminLanguage
		{
			get
			{
				string language = StormCMSSystem.Language;
				if (StormCMSSystem.LoggedUser != null && !string.IsNullOrEmpty(StormCMSSystem.LoggedUser.Language))
				{
					language = StormCMSSystem.LoggedUser.Language;
				}
				return language;
			}
		}

        /// <summary>
        /// Access is granted by membership in any of the configured groups, or else by Read being
        /// Allow on the rights returned for "ADMIN%".
        /// </summary>
        private bool allowAdmin()
        {
            if (StormSystem.LoggedUser == null)
                return false;

            if (LoggedUser.IsInGroups(true, adminGroups.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)))
                return true;

            IRights rights = LoggedUser.GetRights("ADMIN%", true);
            if (rights != null && rights.Read == RightsType.Allow)
            {
                return true;
            }

            return false;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Control c = null;
            // Logout is handled before the access check, and the redirect ends the response, so
            // nothing below runs for it.
            if (Request["cm_action"] == "logout")
            {
                StormCMSSystem.Logout();
                Response.Redirect("/", true);
            }

            if (!allowAdmin())
            {
                // Requests already asking for the login action pass through, so the login form can
                // render without looping.
                if (Request["cm_action"] != "login")
                {
                    if (!string.IsNullOrEmpty(loginUrl))
                    {
                        Server.Transfer(loginUrl);
                    }
                    else
                    {
                        // The current URL is passed as backUrl so the login can return to this
                        // page.
                        Response.Redirect(StormCMSSystem.ChangeUrl("cm_action=login&backUrl=" + Request.Url.ToString()));
                    }
                }
            }
            else
            {
                c = StormCMSSystem.FindControlRecursive(this, "userFullName");
                if (c != null)
                {
                    ((HtmlGenericControl)c).InnerHtml = StormSystem.LoggedUser.FullName;
                }
            }
            c = StormCMSSystem.FindControlRecursive(this, "currentDateTime");
            if (c != null)
            {
                ((HtmlGenericControl)c).InnerHtml = System.DateTime.Now.ToString("dd.MM. yyyy | HH:mm SEČ");
            }
            c = StormCMSSystem.FindControlRecursive(this, "languageImg");
            if (c != null)
            {
                ((HtmlImage)c).Src = "/admin/images/" + StormCMSSystem.Language + ".png";
            }
            c = StormCMSSystem.FindControlRecursive(this, "adminMenu");
            if (c != null)
            {
                string path = Server.MapPath("/admin_site/menu.xml");
                // Falls back to the stock menu when the site has no menu.xml of its own.
                if (!File.Exists(path))
                    path = Server.MapPath("/admin/menu.xml"); 

                DataSet xml = new DataSet();
                using (StringReader s = new StringReader(StormCMSSystem.FormatFile(null, path)))
                {
                    xml.ReadXml(s, XmlReadMode.ReadSchema);
                }
                string menu = "<ul>" + Environment.NewLine;
                foreach (DataRow row in xml.Tables["menu"].Rows)
                {
                    string title = "";
                    // A missing title is read as DBNull, not null, so this test passes and the
                    // title becomes an empty string.
                    if (row["title"]!=null)
                        title = row["title"].ToString();
                    try
                    {
                        // If langkey is DBNull, the cast throws and the empty catch keeps the
                        // plain title.
                        if (!string.IsNullOrEmpty((string) row["langkey"]))
                        {
                            title = CMSHelper.GetDictionary(row["langkey"].ToString(), AdminLanguage);    
                        }
                    }
                    catch { }
	                
					// Rows without a url render as a plain span rather than a link.
					if (Convert.IsDBNull(row["url"]))
					{
						menu += string.Format("<li class=\"{0}\"><span>{1}</span></li>", row["class"], title) + Environment.NewLine;    
					}
					else
					{
						menu += string.Format("<li class=\"{0}\"><a href=\"{2}\"><span>{1}</span></a></li>", row["class"], title, StormCMSSystem.GetFullUrl(row["url"].ToString(), this)) + Environment.NewLine;
					}
                    
                }
                c.Controls.Add(new LiteralControl(menu + "</ul>"));
            }            
        }

        #region IPostBackEventHandler Members

        public void  RaisePostBackEvent(string eventArgument)
        {
            // Arguments are split on underscores, so "function_save" gives the command "save".
            string[] args = eventArgument.Split("_".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            switch (args[0].ToLower())
            { 
                case "function":
                    if(args.Length<2)
                        throw new Exception("Chybný postback parametr pro 'function'");
                    string command = args[1];
                    break;
            }
        }
        #endregion
    }
}
