/*
 * Shows a paged, threaded comment list for moduleKey and saves new comments posted back with the
 * "save" argument. createControl filters WM26_Discussion rows, optionally to top-level ones and to
 * the tree node named by TreeParamName. It renders one page through createItem, which recurses
 * into replies, and adds a pager and an antispam field. RaisePostBackEvent checks that field and
 * builds a row from the Edit_ form fields, linked to the logged user or to a contact made from the
 * entered email. After saving, it mails the admin and possibly the parent comment's contact, then
 * shows ClientMessage or redirects back.
 */
using System;
using System.Linq;
using DynamicObjects;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace StormCMS.Controls
{
	/// <summary>
	/// ParseChildren(false) makes ASP.NET parse the tag's inner markup as child controls rather
	/// than as property values.
	/// </summary>
	[System.Web.UI.ParseChildren(false)]
	public class CMDiscussionControl : MailControl, System.Web.UI.IPostBackEventHandler
	{
	    /// <summary>
	    /// Name of the request parameter holding a tree node id; when it is empty or the parameter
	    /// is absent, only comments without WM04_id are listed.
	    /// </summary>
	    private string treeParamName = "";
	    public string TreeParamName
	    {
		    get { return treeParamName; }
		    set { treeParamName = value; }
	    }

        /// <summary>
        /// When true, only top-level comments are listed and replies are nested under them; when
        /// false, all rows are listed flat.
        /// </summary>
        private bool showResponse = true;
        public bool ShowResponse
        {
            get { return showResponse; }
            set { showResponse = value; }
        }

		/// <summary>
		/// Shown after a successful save; when empty, the save redirects to the original URL
		/// instead.
		/// </summary>
		private String clientMessage = "";
		public String ClientMessage
		{
			get { return clientMessage; }
			set { clientMessage = value; }
		}

		private bool allowAddComment = true;
		public bool AllowAddComment
		{
			get { return allowAddComment; }
			set { allowAddComment = value; }
		}

		/// <summary>
		/// Top-level items per page; 0 or less turns off the skipping in the render loop, though
		/// pageStart and pageEnd are still computed from it.
		/// </summary>
		private int pageSize = 20;
		public int PageSize
		{
			get { return pageSize; }
			set { pageSize = value; }
		}

        /// <summary>
        /// The admin mail goes out when this is true or when the comment has no parent, so
        /// top-level comments notify the admin either way.
        /// </summary>
        private bool sendAdminMailOnComment = true;
        public bool SendAdminMailOnComment
        {
            get { return sendAdminMailOnComment; }
            set { sendAdminMailOnComment = value; }
        }

		public CMDiscussionControl()
		{
            defaultItemTemplate = this.getDefaultResourceTemplate("DiscussionItem.html");
            AntispamTimeout = 3;
		}
		
		protected override string getDefaultTemplate(DObject obj)
		{
			return getDefaultResourceTemplate("Discussion.html");
		}

        /// <summary>
        /// Adds obj's item template under parent and, when ShowResponse is set, recurses over its
        /// WM26_Discussion slave rows, so replies nest inside their parent's control to any depth.
        /// </summary>
        protected void createItem(DObject obj, Control parent)
		{
			String itemCounterName = "discussionSubItems";
			
			Control itemControl = createTemplateControl(getTemplateContent(ItemTemplate, defaultItemTemplate, itemTemplateFile), obj, ref itemCounterName);
			if (itemControl != null)
			{
				parent.Controls.Add(itemControl);
				if (HasEditorRights(obj, "WM26_Discussion"))
				{
					createItemEdit(itemControl, "discussionItemEdit_" + obj.PrimaryKey, getDetailHref("WM26_Discussion", obj.PrimaryKey.ToString(), ""));
				}

                if (showResponse)
                {
                    foreach (DObject child in obj.Slaves["WM26_Discussion", ""])
                    {
                        createItem(child, itemControl);
                    }
                }
			}
		}
		
		protected override void createControl()
		{
			ISelect items = Binder["WM26_Discussion"].Where("WM26_ModuleKey='" + moduleKey + "'");
            items = getSelect(items, "WM26_Date DESC");

            if (showResponse)
            {
                items = items.Where("WM26_WM26_parent IS NULL");
            }

            if (treeParamName != "" && !string.IsNullOrEmpty(Request[treeParamName]))
            {
                // The tree id filter matches the WM04_id that RaisePostBackEvent stores from the
                // same parameter.
                items = items.Where("WM26_WM04_id={0}", Request[treeParamName]);
            }
            else
            {
                items = items.Where("WM26_WM04_id IS NULL");
            }

            int pageIndex = 0;
            // Zero-based page number; a non-numeric value makes Convert.ToInt32 throw.
            if (this.Page.Request[PageParamName] != null && this.Page.Request[PageParamName] != "")
            {
                pageIndex = Convert.ToInt32(this.Page.Request[PageParamName]);
            }

			String itemCounterName = "discussionItems";
            String pageStr = "discussionPages_" + moduleKey;
            // One-based range for display: with PageSize 20 and 45 items, page index 1 gives
            // pageStart 21 and pageEnd 40, while page index 2 gives pageEnd 60, clamped to 45.
            int pageItemStart = pageIndex * pageSize + 1;
            int pageItemEnd = (pageIndex + 1) * pageSize;
            if (pageItemEnd > items.Objects.Count)
            {
                pageItemEnd = items.Objects.Count;
            }

            // OnSave gives the template a postback call with argument "save" that reaches
            // RaisePostBackEvent; Pages becomes a PlaceHolder that is found later by pageStr and
            // filled with the pager.
            Control control = createMainTemplateControl(null, ref itemCounterName, new string[] {"Count", "pageStart", "pageEnd", "OnSave", "Pages"}, items.Objects.Count, pageItemStart, pageItemEnd, this.Page.ClientScript.GetPostBackEventReference(this, "save"), "<asp:PlaceHolder id=\"" + pageStr + "\" runat=\"server\" />");
			this.Controls.Add(control);

            // The field is kept in antiSpamInput for the check on save, so RaisePostBackEvent
            // relies on createControl having run earlier in the same request.
            antiSpamInput = StormCMSSystem.AddAntiSpam(this);

			Control discussionControl = StormCMSSystem.FindControlFullRecursive(control, itemCounterName);
			if (discussionControl != null)
			{
				//Vypisu komentare
                for (int i = 0; i < items.Objects.Count; i++)
				{
                    // With PageSize 20 and page index 1, only i from 20 to 39 are rendered.
                    if (pageSize > 0)
                    {
                        if (i >= (pageIndex + 1) * pageSize) { break; }
                        if (i < pageIndex * pageSize) { continue; }
                    }

					DObject obj = items.Objects[i];
					createItem(obj, discussionControl);
				}

                control = StormCMSSystem.FindControlFullRecursive(this, pageStr);
                if (control != null)
                {
                    control.Controls.Add(createPages(pageSize, items.Objects.Count, pageIndex, "discussionPages"));
                }
			}
		}

        HtmlInputHidden antiSpamInput;

        #region IPostBackEventHandler Members

        /// <summary>
        /// Only arguments starting with "save" are handled; any other argument does nothing.
        /// </summary>
        public void RaisePostBackEvent(string eventArgument)
        {
            if (eventArgument.StartsWith("save"))
            {
                // A failed check throws before anything is created or saved.
                if (!StormCMSSystem.CheckAntiSpam(antiSpamInput, AntispamTimeout))
                {
                    throw new NotSupportedException();
                }

                string email = "";
                DObject discussionItem = Binder.NewObject("WM26_Discussion");
                discussionItem["ModuleKey"].Value = moduleKey;
                discussionItem["Date"].Value = DateTime.Now;
                
                if (StormCMSSystem.LoggedUser != null)
                {
                    discussionItem["SD21_id"].Value = StormCMSSystem.LoggedUser.PrimaryKey;
                }
                else
                {
                    // Anonymous posts look for an email field under Edit_Email first, then
                    // Edit_WM16_Email, and read it as either an HTML input or a TextBox.
                    Control emailCtrl = this.FindControl("Edit_Email");
                    if (emailCtrl == null)
                    {
                        emailCtrl = FindControl("Edit_WM16_Email");
                    }
                    if (emailCtrl != null)
                    {
                        if (emailCtrl is HtmlInputControl)
                        {
                            email = ((HtmlInputControl)emailCtrl).Value;
                        }
                        if (emailCtrl is TextBox)
                        {
                            email = ((TextBox)emailCtrl).Text;
                        }

                        if (!String.IsNullOrEmpty(email))
                        {
                            // The returned contact is linked to the comment, then receives the
                            // Edit_ form fields and is saved before the comment itself.
                            DObject emailObj = StormCMSSystem.AddContact(email, moduleKey, true);

                            discussionItem["WM16_id"].Value = emailObj.PrimaryKey;

                            updateObject(emailObj, "Edit_"); 
                            emailObj.Save();
                        }
                            
                    }

                }

                updateObject(discussionItem, "Edit_");
                // The tree id is assigned after updateObject, so the request's value is the one
                // saved.
                if (treeParamName != "" && !string.IsNullOrEmpty(Request[treeParamName]))
                {
                    discussionItem["WM04_id"].Value = Convert.ToInt32(Request[treeParamName]);
                }
                
                discussionItem.Save();
                if (sendAdminMailOnComment || discussionItem["WM26_parent"].IsNullOrDBNull)
                {
                    SendAdminMail(discussionItem);
                }

                // Replies notify the parent comment's contact only when ClientMailSubject is set
                // and the parent has a linked WM16_id; the mail goes to that contact's Email.
                if (!discussionItem["WM26_parent"].IsNullOrDBNull)
                {
                    if (!String.IsNullOrEmpty(ClientMailSubject))
                    {
                        DObject parent = discussionItem["WM26_parent"].LinkObject;
                        if (!parent["WM16_id"].IsNullOrDBNull)
                        {
                            SendClientMail(discussionItem, parent["WM16_id"].LinkObject["Email"].AsStringN);
                        }
                    }
                }


                if (clientMessage != "")
                {
                    StormCMSSystem.AddClientMessage(this.Page, clientMessage, "", this.MessageTimeout, UrlHelper.OriginalUrl);
                }
                else
                {
                    // Passing false keeps Redirect from ending the request at this point.
                    Response.Redirect(UrlHelper.OriginalUrl, false);
                }
            }

        }

        #endregion
    }
}
