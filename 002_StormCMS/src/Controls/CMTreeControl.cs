/*
 * Renders a WM04_Tree category hierarchy for one module key, each item linking to the page with
 * the tree parameter set to its id. createControl builds the main template, adds an editor menu,
 * resolves the selected node from the request or DefaultSelectedTree, and calls generateTree. In
 * List mode the selected node's children are shown under a link to its parent; in Tree mode the
 * path from the root to the selected node is expanded level by level. generateTree filters items
 * by visibility and by rights inherited from their parents.
 */
namespace StormCMS.Controls {
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using System.Web.UI;
	using System.Web;
	using System.Web.UI.WebControls;
	using StormCMSResources;
	using DynamicObjects;
	using StormCMS;

	/// <summary>How CMTreeControl shows the path to the selected item: as a list of its ancestors or in the tree.</summary>
	public enum TreePathType { List, Tree }

	public class CMTreeControl : ModuleControl {
		private string treeParamName = "treeParent";
		TreePathType treePathType = TreePathType.List;
		/// <summary>
		/// Semicolon-separated query parameters dropped from item links, so these values reset when
		/// another branch is chosen.
		/// </summary>
		string clearRequests = "page;productId;";
		bool allowRoot = true;
		URL baseUrl;
		string parentTitle = "..";
		int defaultSelectedTree = -1;
		int rootId = -1;

		/// <summary>
		/// Výchozí vybraný obsah. Pokud není nastaven parameter tr, tak se tr nastaví defaultSelectedTree
		/// </summary>
		public int DefaultSelectedTree {
			get { return defaultSelectedTree; }
			set { defaultSelectedTree = value; }
		}
		/// <summary>
		/// Název nadřazeného stromu, který je směrem na začátek stromu
		/// </summary>
		public string ParentTitle {
			get { return parentTitle; }
			set { parentTitle = value; }
		}
		/// <summary>
		/// Které parametry mají pi přechodu na další větev být čištěny (rozděleno středníkem)
		/// </summary>
		public string ClearRequests {
			get { return clearRequests; }
			set { clearRequests = value; }
		}
		/// <summary>
		/// Zda je povolen přechod na nadřazenou úroveň, na začátek stromu
		/// </summary>
		public bool AllowRoot {
			get { return allowRoot; }
			set { allowRoot = value; }
		}
		/// <summary>
		/// Název použitého parametru pro aktuální větev, default je treeParent
		/// </summary>
		public string TreeParamName {
			get { return treeParamName; }
			set { treeParamName = value; }
		}
		/// <summary>
		/// Root ID stromu. TreeControl se bere jako -1;
		/// </summary>
		public int RootId {
			get { return rootId; }
			set { rootId = value; }
		}
		/// <summary>
		/// Typ vytvářeného stromu. Seznam určený pro hieararchii, nebo Tree pro á pohled detailu
		/// </summary>
		public TreePathType TreePathType {
			get { return treePathType; }
			set { treePathType = value; }
		}

		public CMTreeControl() {
			SeoTitle = "{Title}";
			SeoDescription = "{Text}";

			string lang = editorLanguage.ToLower();
			if (lang == "en") {
				editMenuTitle = "Tree";
				editMenuAddTitle = "Add tree level";
			} else {
				editMenuTitle = "Kategorie";
				editMenuAddTitle = "Přidat kategorii";
			}
			defaultItemTemplate = getDefaultResourceTemplate("TreeItem.html");
		}

		protected override string getDefaultTemplate(DObject obj) {
			return getDefaultResourceTemplate("Tree.html");
		}

		private void generateTree(Control owner, int parentId, List<int> selectedItems, int level, IRights parentRights) {
			// Depth cap: recursion stops after 100 levels even if parent links loop.
			if (level > 100) {
				return;
			}
			ISelect sql = getSelect(Binder["WM04_Tree"], "WM04_Position,WM04_Title").Where("WM04_ModuleKey={0}", moduleKey);
			// -1 means the top level, items without a parent.
			if (parentId == -1) {
				sql = sql.Where("WM04_WM04_id is NULL");
			} else {
				sql = sql.Where("WM04_WM04_id=" + parentId);
			}
			// Non-editors see only visible items.
			if (!HasEditorRights("WM04_Tree")) {
				sql = sql.Where("WM04_Visibility=1");
			}
			if (sql.Objects.Count == 0) {
				// In List mode an empty level makes non-editors call HideParent.
				if (!HasEditorRights("WM04_Tree") && treePathType == TreePathType.List) {
					HideParent();
				}
				return;
			}
			int pos = 0;
			foreach (DObject obj in sql.Objects) {
				IRights rights = null;
				// With object rights checked, anonymous users see no items. An item's own rights
				// are combined with its parent's; with no own rights it shows only if the parent
				// allows Read, and rights stays null, so its children need their own rights to
				// appear.
				if (CheckObjectsRights) {
					if (StormCMSSystem.LoggedUser == null) {
						continue; // nepřihlášen neověřuj objekty
					}
					rights = StormCMSSystem.LoggedUser.GetRights(obj, true); // already combined
					if (rights != null) {
						if (parentRights != null) {
							rights.CombineWith(parentRights, false);
						}
						if (rights.Read != RightsType.Allow) {
							continue; // read nepovolen skip objekt
						}
					} else {
						if (parentRights != null && parentRights.Read == RightsType.Allow) { // na rodiči je povolena Read, tak povol přečíst
							// continue printing
						} else {
							continue;
						}
					}
				}
				String itemSelected = "";
				// selectedItems runs from the selected node up to the root, so its last entry is
				// the node to mark at this level; e.g. node 7 under 3 under 1 gives [7,3,1] and
				// level 0 matches 1.
				if (selectedItems.Count > 0 && selectedItems[selectedItems.Count - 1] == (int)obj.PrimaryKey) {
					itemSelected = " tree-item-selected ";
				}
				// Counts visible, active children in any module; no row or DBNull gives 0.
				DataTable slaveCountTable = Binder.GetRawSql("select count(WM04_id) from WM04_Tree where wm04_visibility=1 and wm04_activity=1 and wm04_wm04_id=" + obj.PrimaryKey);
				int slaveCount = 0;
				if (slaveCountTable.Rows.Count > 0) {
					if (!Convert.IsDBNull(slaveCountTable.Rows[0][0])) {
						slaveCount = Convert.ToInt32(slaveCountTable.Rows[0][0]);
					}
				}

				String var = "treeItems_" + obj.PrimaryKey;

				Control treeItemControl = createTemplateControl(getTemplateContent(itemTemplate, defaultItemTemplate, itemTemplateFile), obj, ref var, 
					new string[] { "itemUrl", "selected", "level", "slaveCount", "index", "count" },
					new object[] { baseUrl.ChangeQuery(treeParamName + "=" + obj.PrimaryKey, clearRequests.Split(';')), itemSelected, level + 1, slaveCount, pos, sql.Objects.Count }
				);
				owner.Controls.Add(treeItemControl);

				if (HasEditorRights(obj, "WM04_Tree")) {
					createItemEdit(treeItemControl, "treeItemEdit_" + obj.PrimaryKey, getDetailHref("WM04_Tree", obj.PrimaryKey.ToString()));
				}

				// Removing the matched id first makes the next entry the target one level down;
				// children go into the item's treeItems_{id} placeholder, and a template without
				// it leaves the branch collapsed.
				if (treePathType == TreePathType.Tree && selectedItems.Count > 0 && selectedItems[selectedItems.Count - 1] == (int)obj.PrimaryKey) {
					selectedItems.RemoveAt(selectedItems.Count - 1);
					Control itemMasterPlaceholder = StormCMSSystem.FindControlFullRecursive(treeItemControl, var);
					if (itemMasterPlaceholder != null) {
						generateTree(itemMasterPlaceholder, (int)obj.PrimaryKey, selectedItems, level + 1, rights);
					}
				}
				pos++;
			}
		}


		protected override void createControl() {
			string itemsId = "treeItems";
			// itemsId names the placeholder that receives the top level items.
			Control main = createMainTemplateControl(null, ref itemsId, new string[] { "Level" }, new object[] { 0 });
			Controls.Add(main);

			Control targetRootElement = StormCMSSystem.FindControlFullRecursive(main, itemsId);

			if (HasEditorRights("WM04_Tree")) {
				string values = NewValues;
				// Ensures a separator before appending ModuleKey and, when a branch is open, the
				// parent id, so a new item is created under the open branch.
				if (!string.IsNullOrEmpty(values) && !values.EndsWith(";")) {
					values += ";";
				}
				values += "ModuleKey=" + moduleKey;
				if (treeParamName != "" && Page.Request[treeParamName] != null && Page.Request[treeParamName] != "") {
					values += ";WM04_WM04_id=" + Page.Request[treeParamName];
				}
				createEditMenu(main, editMenuTitle, editMenuAddTitle, getDetailHref("WM04_Tree", "-1", values));
			}
			DObject selectedTree = null;
			if (treeParamName != "" && Page.Request[treeParamName] != null && Page.Request[treeParamName] != "") {
				// The selected node also supplies the page SEO.
				selectedTree = Binder.GetObject("WM04_Tree", Page.Request[treeParamName]);
				base.setSEO(selectedTree);

			} else if (defaultSelectedTree > -1) {
				selectedTree = Binder.GetObject("WM04_Tree", defaultSelectedTree);
				base.setSEO(selectedTree);
			}

			int rootTreeId = rootId;
			if (treePathType == TreePathType.List && selectedTree != null) {
				if (parentTitle != "") {
					// The parent link is built only when the selected node has a parent; it shows
					// ParentTitle and points to that parent with ClearRequests removed.
					itemsId = "treeItems_" + selectedTree.PrimaryKey;
					DObject upperTree = selectedTree["WM04_WM04_id"].LinkObject;
					string defUrl = "";
					if (upperTree != null) {
						defUrl = getFullUrl(redirectUrl);
						if (upperTree != null) {
							defUrl = URL.ChangeQuery(defUrl, treeParamName + "=" + upperTree.PrimaryKey, clearRequests.Split(';'));
						} else {
							defUrl = URL.ChangeQuery(defUrl, "", (treeParamName + ";" + clearRequests).Split(';'));
						}
						Control parentItem = createTemplateControl(getTemplateContent(itemTemplate, defaultItemTemplate, itemTemplateFile), upperTree, ref itemsId, 
							new string[] { "Title", "itemUrl", "selected", "level", "count" },
							new object[] { parentTitle, defUrl, " tree-item-parent ", 0, 0} );
						targetRootElement.Controls.Add(parentItem);
					}
				}

				// List mode lists the selected node's children instead of starting at RootId.
				rootTreeId = (int)selectedTree.PrimaryKey;
			}

			// Tree control path
			List<int> selectedItems = new List<int>();
			if (treePathType == TreePathType.Tree && selectedTree != null) {
				DObject tempTree = selectedTree;
				selectedItems.Add((int)tempTree.PrimaryKey);
				// Climbs parents until none is left or the parent id equals RootId; with RootId -1
				// the walk reaches the top.
				while (tempTree["WM04_WM04_id"].LinkObject != null && tempTree["WM04_WM04_id"].AsInt32N != rootId) {
					tempTree = tempTree["WM04_WM04_id"].LinkObject;
					selectedItems.Add((int)tempTree.PrimaryKey);
				}
			}
			// baseUrl must be set before generateTree, which builds every item link from it.
			baseUrl = new URL(getFullUrl(this.redirectUrl));
			// An empty StormRights serves as the parent rights of the top level.
			generateTree(targetRootElement, rootTreeId, selectedItems, 0, new EvnoTia.StormRights());
		}
	}
}
