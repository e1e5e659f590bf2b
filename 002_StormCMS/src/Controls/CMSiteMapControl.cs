/*
 * Builds a nested sitemap from up to three sources chosen in SearchContents: menu entries, the
 * category tree and catalog products. createControl keeps the last source of each of those types
 * and adds one template item per menu entry. It then attaches the catalog tree either below the
 * menu entry whose URL equals CatalogUrl or below a new top-level entry titled CatalogTitle.
 * createCatalog recurses through the categories, nests each level in the item container named by
 * controlName, and lists each category's products after its subcategories.
 */
using System;
using System.Collections.Generic;
using StormCMS.app_code;
using System.Web.UI;
using DynamicObjects;

namespace StormCMS.Controls
{
    /// <summary>
    /// Inner markup elements fill SearchContents instead of becoming child controls.
    /// </summary>
    [ParseChildren(true, "SearchContents")]
    [PersistChildren(false)]    
    public class CMSiteMapControl : ModuleControl
    {
        /// <summary>
        /// Base link for catalog items that get no TargetUrlFormat result, and also the URL that
        /// marks which menu entry hosts the catalog tree.
        /// </summary>
        private string catalogUrl = "katalog.aspx";
        private string catalogTitle = "Katalog";
        private string contentUrl = "content.aspx";
        private List<CMSearchContent> searchContents = new List<CMSearchContent>();

        public List<CMSearchContent> SearchContents
        {
            get { return searchContents; }
            set { searchContents = value; }
        }

        public string CatalogUrl
        {
            get { return catalogUrl; }
            set { catalogUrl = value; }
        }


        public string CatalogTitle
        {
            get { return catalogTitle; }
            set { catalogTitle = value; }
        }
        public string ContentUrl
        {
            get { return contentUrl; }
            set { contentUrl = value; }
        }

        public CMSiteMapControl()
        {
        }
        
        /// <summary>
        /// Each item is a list entry whose inner ul holds its children, with {SitemapUrl} and
        /// {SitemapTitle} filled per item.
        /// </summary>
        protected override string getDefaultTemplate(DObject obj)
        {
            return "<li runat=\"server\"><a href=\"{SitemapUrl}\">{SitemapTitle}</a><ul>{Items}</ul></li>";
        }

        /// <summary>
        /// Set by createControl; while one is null, that part of the sitemap is left out.
        /// </summary>
        private CMSearchContent searchContent = null;
        private CMSearchContent searchCategory = null;
        private CMSearchContent searchCatalog = null;

        /// <summary>
        /// Under owner, adds the visible categories whose parent is category, or the roots when it
        /// is null, ordered by position, and recurses into each one's item container. It then adds
        /// the visible products of that category, or at the root those with no category. Categories
        /// appear only with a Category source and products only with a Catalog source.
        /// </summary>
        private  void createCatalog(Control owner, DObject category)
        {


            ISelect search = null;
            string controlName = "siteItems";

            if (searchCategory != null)
            {
                
                search = Binder["WM04_Tree"].Where("WM04_Visibility=1").Order("WM04_Position");
                if (category == null)
                    search = search.Where("WM04_WM04_id IS NULL");
                else
                    search = search.Where("WM04_WM04_id=" + category.PrimaryKey);

                foreach (DObject r in search.Objects)
                {
                    string url = StormCMSSystem.FormatTemplate(this, searchCategory.TargetUrlFormat, r, new Dictionary<string, object>());
                    // Without a TargetUrlFormat result, the link is CatalogUrl with the category
                    // id as the catalog parameter.
                    if (url == "")
                        url = catalogUrl + "?catalog=" + r.PrimaryKey;
                    Control tp = createMainTemplateControl(null, ref controlName, new string[] { "SitemapUrl", "SitemapTitle" }, 
                            new object[] { StormCMSSystem.GetFullUrl(url, Page), r["Title"].AsStringN});
                    owner.Controls.Add(tp);
                    Control items = StormCMSSystem.FindControlFullRecursive(tp, controlName);
                    if (items != null)
                    {
                        createCatalog(items, r);
                    }
                }
            }

            if (searchCatalog != null)
            {
                if (category != null)
                    search = Binder["WM05_Catalog"].Where("WM05_WM04_id=" + category.PrimaryKey + " AND WM05_Visibility=1").Order("WM05_Position");
                else
                    search = Binder["WM05_Catalog"].Where("WM05_WM04_id IS NULL AND WM05_Visibility=1").Order("WM05_Position");

                foreach (DObject r in search.Objects)
                {
                    string url = StormCMSSystem.FormatTemplate(this, searchCatalog.TargetUrlFormat, r, new Dictionary<string, object>());
                    
                    if (url == "")
                        url = catalogUrl + "?catalog=" + (category != null ? category.PrimaryKey : "") + "&productId=" + r.PrimaryKey;
                    Control tp = createMainTemplateControl(null, ref controlName, new string[] { "SitemapUrl", "SitemapTitle" }, 
                            new object[] { StormCMSSystem.GetFullUrl(url, Page).Replace("&", "&amp;"),r["Name"].AsStringN});
                    owner.Controls.Add(tp);
                }
            }
        }

        protected override void createControl()
        {

            // A later source of the same type replaces an earlier one, and other types are
            // ignored.
            foreach (CMSearchContent searchContent in searchContents)
            {
                switch (searchContent.SearchType)
                {
                    case CMSearchContentType.Content:
                        // The loop variable hides the field of the same name, so the field needs
                        // this.
                        this.searchContent = searchContent;
                        break;
                        
                    case CMSearchContentType.Category:
                        searchCategory = searchContent;
                        break;

                    case CMSearchContentType.Catalog:
                        searchCatalog = searchContent;
                        break;
                    
                    default:
                        break;
                }
            }

            Control catalogItem = null;

            string controlName = "siteItems";


            if (searchContent != null)
            {
                
                // Every menu entry is listed, ordered by module key and then title, with no
                // visibility filter; ModuleKey narrows the list when set.
                ISelect search = Binder["WM01_Menu"].Order("WM01_ModuleKey, WM01_Title");
                if (searchContent.ModuleKey != "")
                    search = search.Where("WM01_ModuleKey='" + searchContent.ModuleKey + "'");
                    
                
                foreach (DObject r in search.Objects)
                {
                    string url = StormCMSSystem.FormatTemplate(this, searchContent.TargetUrlFormat, r, new Dictionary<string, object>());

                    //default values
                    if (url == "")
                        url = r["URL"].AsStringN;

                    // Link order: TargetUrlFormat, then the entry's own URL field, then ContentUrl
                    // with contentId.
                    if (url == "")
                        url = contentUrl + "?contentId=" + r.PrimaryKey;

                    string itemsName = controlName;
                    Control tp = createMainTemplateControl(r, ref itemsName, new string[] { "SitemapUrl", "SitemapTitle" }, 
                            new object[] { StormCMSSystem.GetFullUrl(url, Page), r["Title"].AsStringN});
                    this.Controls.Add(tp);
                    // The match with CatalogUrl ignores case and compares the raw URL before
                    // GetFullUrl. The last matching entry wins, and controlName takes the
                    // container name that the template call set through ref.
                    if (url.ToLower() == catalogUrl.ToLower())
                    {
                        catalogItem = tp;
                        controlName = itemsName;
                    }

                }
            }


            if (searchCatalog != null || searchCategory != null)
            {

                // With no matching menu entry, a top-level catalog entry is made, linking to
                // CatalogUrl or to nothing when it is empty.
                if (catalogItem == null)
                {
                    string catalogFullUrl = "";
                    if (catalogUrl != "")
                        catalogFullUrl = StormCMSSystem.GetFullUrl(catalogUrl, Page);
                    catalogItem = createMainTemplateControl(null, ref controlName, new string[] { "SitemapUrl", "SitemapTitle" }, 
                        new object[] { catalogFullUrl, catalogTitle});
                    this.Controls.Add(catalogItem);
                }

                Control items = StormCMSSystem.FindControlFullRecursive(catalogItem, controlName);
                if (items != null)
                {
                    createCatalog(items, null);
                }
            }
        }
    }
}
