/*
 * Renders a menu, optionally nested, from WM01_Menu records that belong to this control's module
 * key. createControl first settles which item is selected, then walks up its parent links into
 * selectedMenus, then calls createMenu starting at rootId. createMenu reads selectedMenus to mark
 * items, so that list must be filled before it runs. Level 0 is built from the main template and
 * its "menuItems" placeholder, and each record gets an item template. With CreateSubMenu set and
 * the parent-link column present, createMenu recurses into each item's "menuSubItems" placeholder.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Collections.Generic;

using StormCMS;
using StormCMS.Controls;
using DynamicObjects;
using EvnoTia;

namespace StormCMS.Controls
{
	/// <summary>
	/// Control, ktery implementuje menu.
	/// </summary>
	/// <remarks>
	/// <para>Menu se canstavuje pomoci objektu v definici WM01_Menu.</para>
	/// </remarks>
	public class CMMenuControl : ModuleControl
	{
		/// <summary>
		/// When false, only the single level chosen by rootId is rendered.
		/// </summary>
		private bool createSubMenu = false;
		
		/// <summary>
		/// "-1" means nothing is selected yet; createControl only consults the request or a
		/// menu-select control while it is still "-1".
		/// </summary>
		internal string contentId = "-1";
		
		private string requestContentId = "content_id";
		
		/// <summary>
		/// Primary keys of the selected item and all its ancestors, so every item on the path gets
		/// the selected class.
		/// </summary>
		private List<int> selectedMenus = new List<int>();
		
		private string editSubMenuTitle = "Submenu";
		private string editSubMenuAddTitle = "Přidat položku submenu";
		
		/// <summary>
		/// -1 renders records whose parent link is NULL; any other value renders the children of
		/// that record.
		/// </summary>
		private int rootId = -1;
		
		/// <summary>
		/// Priznak, zda vytvorit menu na dalsi urovni (submenu).
		/// </summary>
		public bool CreateSubMenu
		{
			get
			{
				return createSubMenu;
			}
			set
			{
				createSubMenu = value;
			}
		}
		
		/// <summary>
		/// Identifikator vysselektovaneho rootu menu.
		/// </summary>
		public int RootId
		{
			get
			{
				return rootId;
			}
			set
			{
				rootId = value;
			}
		}
		
		/// <summary>
		/// Titulek editace submenu.
		/// </summary>
		public string EditSubMenuAddTitle
		{
			get
			{
				return editSubMenuAddTitle;
			}
			set
			{
				editSubMenuAddTitle = value;
			}
		}
		
		/// <summary>
		/// Titulek editace prvniho submenu.
		/// </summary>
		public string EditSubMenuTitle
		{
			get
			{
				return editSubMenuTitle;
			}
			set
			{
				editSubMenuTitle = value;
			}
		}
		
		/// <summary>
		/// Nazev Query string parametru ve kterem je zadano id selektovaneho content.
		/// </summary>
		/// <remarks>
		/// Ve strance je identifikator nastaven pomoci elementu typu <see cref="StormCMS.Controls.CMMenuSelectControl">MenuSelectControl</see>,
		/// nebo pomoci tohoto parametru je mozno nastavit hodnotu bez pouziti teto webkontroly.
		/// </remarks>
		public string RequestContentId
		{
			get
			{
				return requestContentId;
			}
			set
			{
				requestContentId = value;
			}
		}
		
		/// <summary>
		/// Identifikator zvoleneho elementu menu.
		/// </summary>
		public string ContentId
		{
			get
			{
				return contentId;
			}
			set
			{
				contentId = value;
			}
		}
		
		/// <summary>
		/// Konstruktor.
		/// </summary>
		public CMMenuControl()
		{
			defaultItemTemplate = getDefaultResourceTemplate("MenuItem.html");
			
			// Any editor language other than "en" gets the Czech add-item title.
			string lang = editorLanguage.ToLower();
			if (lang == "en")
			{
				editMenuTitle = "Menu";
				editMenuAddTitle = "Add menu item";
			}
			else
			{
				editMenuTitle = "Menu";
				editMenuAddTitle = "Přidat položku menu";
			}
		}
		
		/// <summary>
		/// Vrati defaultni sablonu.
		/// </summary>
		protected override string getDefaultTemplate(DObject obj)
		{
			return getDefaultResourceTemplate("Menu.html");
		}
		
		#region Vytvareci funkce
		/// <summary>
		/// Direct children are checked before descending, and each child subtree is searched in
		/// order. A key ending in "*" matches by prefix, so "news*" matches the module key
		/// "news-left".
		/// </summary>
		private Control findMenuSelect(Control parent)
		{
			foreach(Control ctrl in parent.Controls)
			{
				if (ctrl is CMMenuSelectControl)
				{
					string key = ((CMMenuSelectControl)ctrl).ModuleKey;
					if (key == this.ModuleKey)
						return ctrl;
					
					if (key.EndsWith("*") && moduleKey.StartsWith(key.Replace("*", "")))
						return ctrl;
				}
			}
			
			foreach(Control ctrl in parent.Controls)
			{
				Control find = findMenuSelect(ctrl);
				if (find != null)
					return find;
			}
			
			return null;
		}
		
		private bool checkSelected(int id)
		{
			return selectedMenus.Contains(id);
		}

		private void createMenu(Control parent, int level, int parentId)
		{
			Control ctrl;
			// The query is filtered by module key, ordered by position, limited to visible rows
			// for non-editors, and filtered by parent only when the definition has the parent-link
			// column.
			ISelect select = Binder["WM01_Menu"].Where("WM01_ModuleKey={0}", moduleKey);
			select = getSelect(select, "WM01_Position");
			if (!HasEditorRights("WM01_Menu"))
				select = select.Where("WM01_Visible=1");
			if (StormCMSSystem.CheckDefinition("WM01_Menu", "WM01_WM01_id"))
			{
				if (parentId > -1)
					select = select.Where("WM01_WM01_id={0}", parentId);
				else
					select = select.Where("WM01_WM01_id IS NULL");
			}
			
			string name = "menuItems";
			
			Control item = null;
			
			// Only the top level gets the wrapper template and editor links; deeper levels add
			// items straight into the placeholder passed in by the caller.
			if (level == 0)
			{
				ctrl = createMainTemplateControl(null, ref name, new String[] {"count", "level"}, new object[] { select.Objects.Count, level });
				parent.Controls.Add(ctrl);
				
				item = StormCMSSystem.FindControlFullRecursive(ctrl, name);
				
				string parameters = "ModuleKey=" + moduleKey;
				// With a positive parentId, the add-item link is preset with that parent, so new
				// entries land in this submenu.
				if (parentId > 0)
				{
					parameters += ";WM01_WM01_id=" + parentId;
					if (HasEditorRights("WM01_Menu"))
						createEditMenu(ctrl, editSubMenuTitle, editSubMenuAddTitle, getDetailHref("WM01_Menu", "-1", parameters));
				}
				else if (HasEditorRights("WM01_Menu"))
					createEditMenu(ctrl, editMenuTitle, editMenuAddTitle, getDetailHref("WM01_Menu", "-1", parameters));
			}
			else
			{
				item = parent;
			}
			
			// If the template has no "menuItems" placeholder, no items are rendered.
			if (item != null)
			{
				name = "menuSubItems";
				int idx = 0;
				
				foreach(DObject obj in select.Objects)
				{
					idx++;
					// Link precedence: the content page by default, then redirectUrl, and finally
					// the record's own URL if it is set.
					string str = this.Page.ResolveUrl(string.Format("~/content/{0}/content.aspx?{1}={2}", StormCMSSystem.Language, requestContentId, obj.PrimaryKey));
					// pokud je definovan redirect url, nastavime jine url adresy
					if (redirectUrl != "")
						str = this.Page.ResolveUrl(string.Format("{0}?{1}={2}", redirectUrl, requestContentId, obj.PrimaryKey));
					
					string selectedClass = "";
					bool selected = checkSelected((int)obj.PrimaryKey);
					if (selected)
						selectedClass = " menu-item-selected ";
					
					// pokud byl v menu definovan externi odkaz, pouzijeme ho
					if (obj["URL"].AsStringN != "")
					{
						str = StormCMSSystem.FormatTemplate(this, obj["URL"].AsStringN, obj, null);
						// A relative record URL is placed under the language content folder, so
						// "about.aspx" becomes "~/content/<language>/about.aspx"; http and https
						// links stay as written.
						if (!str.ToLower().StartsWith("http:") && !str.ToLower().StartsWith("https:"))
							str = this.Page.ResolveUrl("~/content/" + StormCMSSystem.Language + "/" + str);
					}
					
					ctrl = createTemplateControl(getTemplateContent(itemTemplate,
					                                                defaultItemTemplate, itemTemplateFile),
					                                                obj, ref name, new String[] { "menuUrl", "selectedClass", "selected", "index",	"count", "level" },
					                             new object[] { str, selectedClass, selected, idx, select.Objects.Count, level});
					item.Controls.Add(ctrl);
					
					// edit
					if (HasEditorRights(obj, "WM01_Menu"))
						createItemEdit(ctrl, "menuItemEdit_" + obj.PrimaryKey, getDetailHref("WM01_Menu", obj.PrimaryKey.ToString(), ""));
					
					// The item's "menuSubItems" placeholder holds the next level, rendered with
					// this record's key as the parent.
					Control orderItem = StormCMSSystem.FindControlFullRecursive(ctrl, name);
					if (createSubMenu && orderItem != null && StormCMSSystem.CheckDefinition("WM01_Menu","WM01_WM01_id"))
						createMenu(orderItem, level + 1, (int)obj.PrimaryKey);
				}
			}
		}
		
		#endregion
		#region Overrides of Control
		
		/// <summary>
		/// Vytvori instanci controlu.
		/// </summary>
		protected override void createControl()
		{
			// The selection comes from an explicitly set ContentId first, then the request
			// parameter, then a matching menu-select control.
			if (contentId == "-1")
			{
				if (Page.Request[RequestContentId] != null)
				{
					contentId = Page.Request[RequestContentId];
					
					DObject obj = Binder.GetObject("WM01_Menu", contentId);
					// Pokud zaznam neni v dane projektu, neplatny
					if (obj == null || obj["ModuleKey"].AsStringN != moduleKey)
						contentId = "-1";
				}
				
				if (contentId == "-1")
				{
					Control selector = findMenuSelect(Page);
					if (selector != null)
						contentId = ((CMMenuSelectControl)selector).MenuId;
				}
			}
			
			selectedMenus.Clear();
			
			if (contentId != "-1")
			{
				DObject obj = Binder.GetObject("WM01_Menu", contentId);
				
				// Without the parent-link column, only the selected item itself is recorded.
				while (obj != null)
				{
					selectedMenus.Add((int)obj.PrimaryKey);
					if (!StormCMSSystem.CheckDefinition("WM01_Menu", "WM01_WM01_id"))
						break;
					
					obj = obj["WM01_WM01_id"].LinkObject;
				}
			}
			
			createMenu(this, 0, rootId);
		}
		
		#endregion
	}
}
