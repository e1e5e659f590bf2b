/*
 * Renders one WM01_Menu content record through the module's template. createControl takes the ID
 * from ContentID, then from the request parameter, then (if FindContent is set) from the first
 * CMMenuControl on the page with the same module key. With no ID it falls back to the lowest-id
 * record for the module key, or creates one when CreateObject allows. It then adds the template,
 * page title and SEO, plus an edit control for editors.
 */
namespace StormCMS.Controls {
	using System;
	using System.Linq;
	using System.Web.UI;
	using StormCMS;
	using DynamicObjects;

	public class CMContentControl : ModuleControl {
		int contentID = -1;
		string contentRequestName = "content_id";
		bool createObject = true;
		bool findContent = false;

		public bool CreateObject {
			get { return createObject; }
			set { createObject = value; }
		}

		public int ContentID {
			get { return contentID; }
			set { contentID = value; }
		}
		/// <summary>
		/// Hledej menu s daným modulem
		/// </summary>
		public bool FindContent {
			get { return findContent; }
			set { findContent = value; }
		}

		public string ContentRequestName {
			get { return contentRequestName; }
			set { contentRequestName = value; }
		}

		public CMContentControl() {
			SeoTitle = "{ContentTitle}";
			SeoDescription = "{Content}";
		}

		/// <summary>
		/// Checks all direct children before recursing depth-first, so a matching menu near the top
		/// wins; int.Parse throws if the menu's contentId is not numeric.
		/// </summary>
		private bool findMenu(Control parent) {
			foreach (Control c in parent.Controls) {
				if (c is CMMenuControl && ((CMMenuControl)c).ModuleKey == ModuleKey) {
					contentID = int.Parse(((CMMenuControl)c).contentId);
					return true;
				}
			}
			foreach (Control childControl in parent.Controls) {
				if (findMenu(childControl)) {
					return true;
				}
			}
			return false;
		}

		protected override string getDefaultTemplate(DObject obj) {
			return getDefaultResourceTemplate("Content.html");
		}

		protected override void createControl() {
			// The request value is read only when ContentID was not set; Convert.ToInt32 throws on
			// non-numeric text.
			if (contentID == -1 && Page.Request[contentRequestName] != null) {
				contentID = Convert.ToInt32(Page.Request[contentRequestName]);
			}
			if (findContent && contentID == -1) {
				findMenu(Page);
			}
			DObject content = Binder.GetObject("WM01_Menu", contentID);

			// Without an ID, the first content of this module (by its key) is used, or one is created when
			// CreateObject allows it.
			if (content == null && contentID == -1) {
				ISelect sql = Binder["WM01_Menu"].Where("WM01_ModuleKey={0}", moduleKey).Order("WM01_id");
				if (sql.Objects.Count > 0) {
					content = sql.Objects[0];
				} else if (createObject) {
					content = Binder.NewObject("WM01_Menu");
					content["ModuleKey"].Value = moduleKey;
					content["Title"].Value = "Generated content";
					content.Save();
				}
			}

			// An explicit ID that found nothing falls to the else branch and shows the not-found
			// text; with no ID and no record (CreateObject false) only an edit placeholder is
			// rendered.
			if (content != null || contentID == -1) {
				Control main = null;
				if (content != null) {
					// The title is set only while the page has none, so an earlier title is kept.
					if (!content["ContentTitle"].IsNullOrDBNull && Page.Title == "") {
						Page.Title = content["ContentTitle"].AsStringN;
					}
					main = createMainTemplateControl(content);
					Controls.Add(main);
					setSEO(content);
				} else {
					main = createTemplateControl("<div runat=\"server\">{ItemEdit}</div>");
					Controls.Add(main);
				}

				if (content != null && HasEditorRights(content, "WM01_Menu")) {
					createItemEdit(main, "contentItemEdit_" + content.PrimaryKey, getDetailHref("WM01_Menu", content.PrimaryKey.ToString()));
				}
			} else {
				Controls.Add(new LiteralControl("Nenalezen content ID: " + contentID));
			}
		}
	}
}
