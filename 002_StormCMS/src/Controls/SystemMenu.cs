/*
 * Renders a nested ul/li menu for the tree whose id is TreeID, with links for the logged-in user.
 * createMenuItems walks the tree recursively: an item is shown when the user may read it or one of
 * its direct children, and only items the user may read get a link. Each deeper level goes into
 * its own ul with a hover menu attached.
 */
namespace StormCMS.Controls {
    using System;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using System.Collections.Generic ;
    using System.Web.Security;
   
    using EvnoTia;
    using DynamicObjects;    
        
    public class SystemMenu : ResourceControl {
        HtmlGenericControl systemMenuControlDiv;
        HtmlGenericControl systemMenuControlUl;

        /// <summary>
        /// Stays 0 when TreeID is never set.
        /// </summary>
        int treeID;

        /// <summary>
        /// Holds the rights of each rendered item, keyed by its anchor ID; Add throws if the same
        /// TreeID would be rendered twice.
        /// </summary>
        Dictionary<string, DynamicObjects.IRights> itemRights = new Dictionary<string, DynamicObjects.IRights>();
        IDataBinder binder;
        public IDataBinder Binder {
            get { return (binder==null)?StormSystem.Binder:binder; }
            set { binder = value; }
        }

        public int TreeID {
            get { return treeID; }
            set { treeID = value; }
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            systemMenuControlDiv = (HtmlGenericControl)this.getControl("systemMenuControlDiv");
            
            systemMenuControlUl = new HtmlGenericControl("ul");
            systemMenuControlDiv.Controls.Add(systemMenuControlUl);
            StormTreeItem treeItem = StormSystem.GetTree(treeID);
            systemMenuControlUl.ID = "menu_" + treeID;
            // Without a tree or a logged-in user, the empty ul is still rendered.
            if (treeItem != null && StormSystem.LoggedUser != null) createMenuItems(treeItem, systemMenuControlUl, false);
        }

        private void createMenuItems(StormTreeItem item, Control parent, bool submenu) {
            HtmlGenericControl subItemsUl = null;
            // The top level, where submenu is false, adds items straight to parent. A deeper item
            // that has children gets a "subMenuUL" list with a hover menu wired to the parent
            // element.
            if (submenu && item.SubItems.Count > 0) { //add submenu
                subItemsUl = new HtmlGenericControl("UL");
                parent.Controls.Add(subItemsUl);
                subItemsUl.ID = "menuItemUL_" + item.TreeID;
                subItemsUl.Attributes["class"] = "subMenuUL";
                StormCMSSystem.AddHoverMenu(parent, subItemsUl, parent);
                parent = subItemsUl;
            }
            foreach (StormTreeItem subItem in item.SubItems) {
                IRights itemRight = subItem.GetUserRights(StormSystem.LoggedUser);
                bool show = itemRight.Read == RightsType.Allow;
                // Only direct children are checked, so a node whose only readable item is a
                // grandchild stays hidden.
                if (!show) {
                    foreach (StormTreeItem item2 in subItem.SubItems) {
                        if (item2.GetUserRights(StormSystem.LoggedUser).Read == RightsType.Allow) {
                            show = true;
                            break;
                        }
                    }
                }

                if (show) {
                    HtmlGenericControl menuItemLI = new HtmlGenericControl("li");
                    menuItemLI.ID = "menuItemLI_" + subItem.TreeID;
                    parent.Controls.Add(menuItemLI);
                    HtmlAnchor anchor = new HtmlAnchor();
                    anchor.InnerHtml = subItem.Title;
                    anchor.ID = "menuItem_" + subItem.TreeID;
                    itemRights.Add(anchor.ID, itemRight);
                    itemRight.Tag = subItem.ObjectDef;
                    anchor.HRef = "";
                    // An item shown only because of a readable child keeps an empty href.
                    // Otherwise an "ASP.URL" parameter takes precedence, and failing that an
                    // object definition gives a secured task link. For example, object "Article"
                    // with Filter "x" gives
                    // "DSystem.aspx?cm_action=task&objectname=Article&Filter=x".
                    if (itemRight.Read == RightsType.Allow) {
                        if (subItem.Params.ContainsKey("ASP.URL")) anchor.HRef = subItem.Params["ASP.URL"];
                        if (anchor.HRef == "" && subItem.ObjectDef != null) {
                            string url = "DSystem.aspx?cm_action=task&objectname=" + subItem.ObjectDef.Name;
                            if (subItem.Params.ContainsKey("Filter")) url += "&Filter=" + subItem.Params["Filter"];
                            if (subItem.Params.ContainsKey("DataFilter")) url += "&Filter=" + subItem.Params["DataFilter"];

                            if (subItem.Params.ContainsKey("Sort")) url += "&Sort=" + subItem.Params["Sort"];
                            if (subItem.Params.ContainsKey("DataSort")) url += "&Sort=" + subItem.Params["DataSort"];
                            anchor.HRef = StormCMSSystem.GetSecureReqest(url);
                        }
                    }
                    menuItemLI.Controls.Add(anchor);
                    // Recurses with submenu set to true, so each item's children are nested under
                    // its li.
                    createMenuItems(subItem, menuItemLI, true);
                }
            }
        }        
    }
}
