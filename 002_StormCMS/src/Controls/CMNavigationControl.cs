/*
 * Renders a breadcrumb-style path from the page's query string. Starting from the tree node or
 * menu item whose id is in the request, it follows the parent links and inserts each item at the
 * front of the list, so the root ends up first. Tree items link to the current URL with the tree
 * parameter changed and RemoveKeys dropped; menu items link to a language-prefixed NiceUrl page.
 * Visited ids are recorded to stop on cycles, and each walk is limited to 100 parent steps.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using DynamicObjects;

namespace StormCMS.Controls
{
    public class CMNavigationControl : ModuleControl
    {
        private String treeParamName = "";
        /// <summary>
        /// Semicolon-separated query keys dropped from the tree item URLs.
        /// </summary>
        private String removeKeys = "productId";
        /// <summary>
        /// Tree ids already rendered, used to detect cycles; the value is always 0.
        /// </summary>
        private Dictionary<Int32, Int32> generatedTree = new Dictionary<Int32, Int32>();


        public String MenuParamName { get { return menuParamName; } set { menuParamName = value; } }
        public String MenuModuleKey { get { return menuModuleKey; } set { menuModuleKey = value; } }
        public string TreeParamName { get { return treeParamName; } set { treeParamName = value; } }
        public string RemoveKeys { get { return removeKeys; } set { removeKeys = value; } }


        private string menuModuleKey = "";
        /// <summary>
        /// Query parameter holding the current menu item id.
        /// </summary>
        private string menuParamName = "contentId";
        /// <summary>
        /// Menu ids already rendered, used to detect cycles in the same way.
        /// </summary>
        private Dictionary<Int32,Int32> generatedMenu = new Dictionary<int,int>();


        public CMNavigationControl() : base()
        {
            // Both templates come from embedded resources unless others are configured.
            defaultItemTemplate = getDefaultResourceTemplate("NavigationItem.html");
        }

        protected override string getDefaultTemplate(DObject obj)
        {
            return getDefaultResourceTemplate("Navigation.html");
        }

        /// <summary>
        /// Renders the tree node id, then recurses into its parent; level counts the steps taken so
        /// far.
        /// </summary>
        private void createTreeItem(Control items, int id, int level)
        {
            DObject obj = Binder.GetObject("WM04_Tree", id);

            if (obj != null)
            {
                // An id seen twice means the parent links form a cycle; the cycle is logged and
                // the walk ends.
                if (generatedTree.ContainsKey(id))
                {
                    StormCMSSystem.LogException(new Exception( obj.ToString("Chyba cyklení stromu '{Title}' id: {id}") ));
                    return;
                }

                generatedTree.Add(id, 0);


                String name = "";
                // Url is the current request URL with treeParamName set to this node's key and the
                // RemoveKeys entries removed, passed through UrlW3C.
                Control c = createTemplateControl(getTemplateContent(itemTemplate, defaultItemTemplate, itemTemplateFile), obj, ref name,
                                                    new string[] { "Url", "Title" },
                                                    new object[] { StormCMSSystem.UrlW3C(URL.ChangeQuery( this.Page.Request.Url.ToString(), treeParamName+"="+obj.PrimaryKey, removeKeys.Split(new Char[] {';'}))),  obj["Title"].AsStringN });
                // Inserting at index 0 puts each parent before the child rendered earlier, giving
                // root-first order.
                items.Controls.AddAt(0, c);

                if (!obj["WM04_WM04_id"].IsNullOrDBNull && level<100 )
                    createTreeItem(items, obj["WM04_WM04_id"].AsInt32Null_1, level + 1);

            }
        }

        /// <summary>
        /// Renders one menu item and then its parent, the same way as createTreeItem.
        /// </summary>
        private void createMenuItem(Control items, int id, int level)
        {
            DObject obj = Binder.GetObject("WM01_Menu", id);

            if (obj != null)
            {
                // Only items of the configured module, or any module when the key is "*", are
                // shown; an item that does not match ends the walk there.
                if ( obj["ModuleKey"].AsStringN == menuModuleKey || menuModuleKey == "*")
                {
                    if (generatedMenu.ContainsKey(id))
                    {
                        StormCMSSystem.LogException(new Exception(obj.ToString("Chyba cyklení menu '{Title}' id: {id}")));
                        return;
                    }

                    generatedMenu.Add(id, 0);


                    String name = "";
                    // Url is "/{language}/{NiceUrl}.html", e.g. language "en" and NiceUrl "about"
                    // give "/en/about.html".
                    Control c = createTemplateControl(getTemplateContent(itemTemplate, defaultItemTemplate, itemTemplateFile), obj, ref name,
                                                        new string[] { "Url", "Title" },
                                                        new object[] { obj.ToString("/"+ StormCMSSystem.Language + "/{NiceUrl}.html"), obj["Title"].AsStringN });
                    items.Controls.AddAt(0, c);

                    if (!obj["WM01_WM01_id"].IsNullOrDBNull && level<100)
                        createMenuItem(items, obj["WM01_WM01_id"].AsInt32Null_1, level + 1);
                }

            }
        }


        protected override void createControl()
        {
            String id = "navigationItems";
            Control c = createMainTemplateControl(null, ref id, null, null);

            this.Controls.Add(c);

            Control items = StormCMSSystem.FindControlFullRecursive(c, id);

            if (items != null)
            {
                id = ""; 

                // The tree path is built only when the parameter is present and not empty; a value
                // that does not convert leaves treeId at -1.
                if (treeParamName!="" && this.Page.Request[treeParamName] != null && this.Page.Request[treeParamName] != "" ){
                    int treeId = -1;
                    try
                    {
                        treeId = Convert.ToInt32(this.Page.Request[treeParamName]);
                    }
                    catch {}

                    createTreeItem(items, treeId, 0);
                }

                // The menu walk runs after the tree walk and also inserts at the front, so menu
                // items come before tree items. A missing parameter converts to 0.
                if (!String.IsNullOrEmpty(menuModuleKey) && !String.IsNullOrEmpty(menuParamName))
                {
                    int menuId = -1;
                    try
                    {
                        menuId = Convert.ToInt32(this.Page.Request[menuParamName]);
                    }
                    catch { }

                    createMenuItem(items, menuId, 0);
                }
            }
        }
    }
}
