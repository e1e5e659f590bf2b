/*
 * Renders a photo gallery from WM03_Gallery rows, with lightbox links, cached display and preview
 * images, paging and editor tools. createControl narrows the rows by moduleKey and by the tree
 * node named in TreeParamName, or to rows without a node. It can narrow further to one photo
 * through the galleryId parameter, and it stores the result in gallery. Items and the pager are
 * rendered only when a tree node is selected or AllowRoot is set. The editor menu offers single
 * add, multi-upload and a "remove_all" postback, which RaisePostBackEvent handles by deleting
 * every row in gallery and reloading the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicObjects;
using System.Web.UI;
using System.IO;

namespace StormCMS.Controls
{
	public partial class CMGalleryControl : ModuleControl, System.Web.UI.IPostBackEventHandler
	{
		/// <summary>
		/// When false, photos are listed and add items offered only if a tree id was read through
		/// TreeParamName; with TreeParamName empty that never happens, so nothing is listed.
		/// </summary>
		private bool allowRoot = false;

        public string TitlePrefix
        {
            get { return titlePrefix; }
            set { titlePrefix = value; }
        }

        /// <summary>
        /// Applied only to the display-size image, never to the preview.
        /// </summary>
        public string Watermark
        {
            get { return watermark; }
            set { watermark = value; }
        }

        /// <summary>
        /// Photos per page; 0 or less shows all photos on one page.
        /// </summary>
        public int PageSize
        {
            get { return pageSize; }
            set { pageSize = value; }
        }

        public bool AllowRoot
        {
            get { return allowRoot; }
            set { allowRoot = value; }
        }

        private string treeParamName = "";
        public string TreeParamName
        {
            get { return treeParamName; }
            set { treeParamName = value; }
        }
        
        private int previewWidth = 200;
        public int PreviewWidth
        {
            get { return previewWidth; }
            set { previewWidth = value; }
        }

        private int previewHeight = 150;
        public int PreviewHeight
        {
            get { return previewHeight; }
            set { previewHeight = value; }
        }

        private int displayWidth = 800;
        public int DisplayWidth
        {
            get { return displayWidth; }
            set { displayWidth = value; }
        }

        private int displayHeight = 600;
        public int DisplayHeight
        {
            get { return displayHeight; }
            set { displayHeight = value; }
        }

        /// <summary>
        /// Defaults are read from the CMS settings when the control is constructed and are sent to
        /// the upload handler as ImageMaxWidth and ImageMaxHeight.
        /// </summary>
        private int maxUploadWidth = StormCMSSystem.Settings.AsInt32(CMSSettings.SettingsType.MaxUploadImageWidth);
        public int MaxUploadWidth
        {
            get { return maxUploadWidth; }
            set { maxUploadWidth = value; }
        }

        private int maxUploadHeight = StormCMSSystem.Settings.AsInt32(CMSSettings.SettingsType.MaxUploadImageHeight);
        public int MaxUploadHeight
        {
            get { return maxUploadHeight; }
            set { maxUploadHeight = value; }
        }

        private int pageSize = 50;
        private string watermark = "";
        private string titlePrefix = "";
        /// <summary>The photos shown, built in createControl; the postback "remove_all" deletes them.</summary>
        private ISelect gallery;

		public CMGalleryControl()
		{
            defaultItemTemplate = this.getDefaultResourceTemplate("GalleryItem.html");
		}
		
		protected override string getDefaultTemplate(DObject obj)
		{
			return getDefaultResourceTemplate("Gallery.html");
		}
		
		protected override void createControl()
		{
            StormCMSSystem.AddLightBox(this.Page);

            string catId = "";
            gallery = getSelect(Binder["WM03_Gallery"], "WM03_Index");
            if (moduleKey != "")
            {
                gallery = gallery.Where("WM03_ModuleKey='" + moduleKey + "'");
            }
            if (treeParamName != "")
            {
                if (this.Page.Request[treeParamName] != null && this.Page.Request[treeParamName] != "")
                {
                    catId = this.Page.Request[treeParamName];
                    // The id is converted to int for the filter, so a non-numeric value throws
                    // here; the raw string stays in catId for the new-row presets.
                    gallery = gallery.Where("WM03_WM04_id=" + Convert.ToInt32(catId));
                }
                else
                {
                    gallery = gallery.Where("WM03_WM04_id IS NULL");
                }
            }

            if (this.Page.Request["galleryId"] != null)
            {
                gallery = gallery.Where("WM03_id=" + Convert.ToInt32(this.Page.Request["galleryId"]));
            }

			String itemCounterName = "galleryItems";
			
			// Dashes and spaces are removed from the key so the pager placeholder id is a single
			// token.
			String pageStr = "galleryPages_" + moduleKey.Replace("-", "").Replace(" ", "");
			Control control = createMainTemplateControl(null, ref itemCounterName, new string[] { "Count", "Pages" }, gallery.Objects.Count, "<asp:PlaceHolder id=\"" + pageStr + "\" runat=\"server\" />");
			this.Controls.Add(control);

			Control galleryControl = StormCMSSystem.FindControlFullRecursive(control, itemCounterName);
			
			if (HasEditorRights("WM03_Gallery") && allowEditMenu)
			{
                // Preset values for new rows, joined with ';', for example
                // "ModuleKey=home;WM04_id=7", followed by any configured newValues.
                string newValues = "ModuleKey=" + moduleKey;
                if (catId != "")
                {
                    newValues = newValues + ";WM04_id=" + catId;

                }

                if (!String.IsNullOrEmpty(this.newValues))
                {
                    newValues = newValues + ";" + this.newValues; 
                }

                System.Collections.Generic.Dictionary<string, object> menuItems = new Dictionary<string, object>();

                if (catId != "" || allowRoot)
                {
                    menuItems.Add("Přidat fotku", getDetailHref("WM03_Gallery", "-1", newValues));

                    // The multi-upload link points to ~/admin/MultiUpload.aspx when that file
                    // exists on disk, otherwise to the current page with
                    // cm_action=multiFileUpload.
                    URL uploadURL = new URL(Request.Url.ToString());
                    if (File.Exists(Server.MapPath("~/admin/MultiUpload.aspx")))
                    {
                        uploadURL = new URL(StormCMSSystem.GetFullUrl("~/admin/MultiUpload.aspx", this.Page));
                    }
                    else
                    {
                        uploadURL.Query["cm_action"] = "multiFileUpload";
                    }
                    uploadURL.Query["UploadPage"] = this.Page.ResolveUrl("~/CMSSystem.aspx");
                    uploadURL.Query["FileTypes"] = "*.gif; *.png; *.jpg; *.jpeg";
                    uploadURL.Query["FileTypeDescription"] = this.Page.Server.UrlEncode("Obrazky");
                    // The local newValues is reused for the upload query; its inner '&' are
                    // written as %26 and the whole string is URL-encoded again below, so it
                    // travels as the single QueryParameters value.
                    newValues = "cm_action=uploadImage%26ObjectName=WM03_Gallery%26ObjectPropertyUrl=Image%26ObjectPropertyOrig=Title%26ObjectNewValues=" + newValues + "%26ImageMaxWidth=" + maxUploadWidth + "%26ImageMaxHeight=" + maxUploadHeight;
                    uploadURL.Query["QueryParameters"] = this.Page.Server.UrlEncode(newValues);
                    menuItems.Add("Přidat více fotek", StormCMSSystem.GetSecureReqest(uploadURL.FullURL));
                    // Deletes only after a browser confirm; the "remove_all" argument is handled
                    // in RaisePostBackEvent.
                    menuItems.Add("Smazat vše", "javascript:if (confirm(\"" + CMSHelper.GetAdminDictionary("admin_remove_all_photos") + "\")) " + this.Page.ClientScript.GetPostBackEventReference(this, "remove_all").Replace("'", "\""));

                }

                createEditMenu(control, "Fotogalerie", menuItems);
                
			}

            // Visitors see nothing for an empty gallery, while editors keep the control so the
            // menu stays usable.
            if (gallery.Objects.Count == 0 && !HasEditorRights("WM03_Gallery"))
            {
                HideParent();
            }

			if (galleryControl != null)
			{
                if (catId != "" || allowRoot)
                {
                    itemCounterName = "";
                    int itemPosition = 0;
                    int count = 0;
                    int pageIndex = 0;
                    if (this.Page.Request[PageParamName] != null && this.Page.Request[PageParamName] != "")
                    {
                        // An unparsable page number is ignored and page 0 is shown.
                        try { pageIndex = Convert.ToInt32(this.Page.Request[PageParamName]); }catch { }
                    }

                    // itemPosition is one-based over all rows: with PageSize 50 and page index 1,
                    // rows 51 to 100 are rendered and the loop stops at 101. count restarts from 1
                    // on each page and feeds the template's index.
                    foreach (DObject item in gallery.Objects)
                    {
                        itemPosition++;
                        if (pageSize > 0)
                        {
                            if (itemPosition > (pageIndex + 1) * pageSize) { break; }
                            if (itemPosition <= pageIndex * pageSize) { continue; }
                        }

                        // Photos of one module share a lightbox group named after moduleKey;
                        // without a key, all photos use group 0.
                        String lightboxName = "lightbox[0]";
                        if (moduleKey != "")
                        {
                            lightboxName = "lightbox[" + moduleKey + "]";
                        }

                        count++;
                        // DetailUrl is the watermarked display-size image and PreviewUrl the
                        // thumbnail.
                        control = createTemplateControl(getTemplateContent(itemTemplate,defaultItemTemplate, itemTemplateFile), item, ref itemCounterName, new string[] { "Lightbox", "DetailUrl", "PreviewUrl", "index" }, lightboxName, StormCMSSystem.GetCachedImageURL(item["Image"].AsStringN, displayWidth, displayHeight, watermark), StormCMSSystem.GetCachedImageURL(item["Image"].AsStringN, previewWidth, previewHeight), count);
                        galleryControl.Controls.Add(control);
                        if (HasEditorRights(item, "WM03_Gallery"))
                        {
                            createItemEdit(control, "galleryItemEdit_" + item.PrimaryKey, getDetailHref("WM03_Gallery", item.PrimaryKey.ToString(), ""));
                        }
                        

                    }

                    // The pager goes into the Pages placeholder when the main template kept it,
                    // otherwise at the end of the item container.
                    control = StormCMSSystem.FindControlFullRecursive(this, pageStr);
                    if (control != null)
                    {
                        control.Controls.Add(createPages(pageSize, gallery.Objects.Count, pageIndex, "galleryPages"));
                    }
                    else
                    {
                        galleryControl.Controls.Add(createPages(pageSize, gallery.Objects.Count, pageIndex, "galleryPages"));
                    }
                }
			}
		}

        #region IPostBackEventHandler Members

        public void RaisePostBackEvent(string eventArgument)
        {
            // Rights are checked again on postback; the loop deletes the selection built in
            // createControl, so createControl must have run earlier in the same request.
            if (eventArgument.ToLower() == "remove_all" && HasEditorRights("WM03_Gallery"))
            {
                foreach (DObject obj in gallery.Objects)
                {
                    obj.Delete();
                }
                UrlHelper.ReloadPage();
            }
        }

        #endregion
    }
}
