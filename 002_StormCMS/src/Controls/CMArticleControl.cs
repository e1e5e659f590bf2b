/*
 * Renders articles from the WM02_Article table, either as a paged list or, when the request
 * carries an article id, as a single detail view. createControl builds one query, filtered by
 * module key and, for non-editors, by visibility. The list branch fills the main template's item
 * placeholder with one item template per article on the current page and then adds a pager. The
 * detail branch loads one object, applies its SEO data and renders the detail template. Users with
 * editor rights also get edit links.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.Extensions;
using DynamicObjects;
using System.Web.UI.WebControls;

namespace StormCMS.Controls {
	public class CMArticleControl : ModuleControl {

		private ITemplate detailTemplate;
		private string defaultDetailTemplate;
		private string detailTemplateFile = "";

		/// <summary>
		/// Name of the request parameter holding the article id; a non-empty value switches
		/// createControl into detail mode.
		/// </summary>
		private string requestIdParamname = "articleId";

		/// <summary>
		/// Items per page; zero or a negative value turns paging off, so every matching article is
		/// listed.
		/// </summary>
		private int pageSize = 20;

		public int PageSize {
			get { return pageSize; }
			set { pageSize = value; }
		}



		[TemplateContainer(typeof(TextTemplateContainer))]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		public ITemplate DetailTemplate {
			get { return detailTemplate; }
			set { detailTemplate = value; }
		}

		public string DetailTemplateFile {
			get { return detailTemplateFile; }
			set { detailTemplateFile = value; }
		}

		public string RequestIdParamname {
			get { return requestIdParamname; }
			set { requestIdParamname = value; }
		}

		public CMArticleControl() {
			defaultItemTemplate = getDefaultResourceTemplate("ArticleItem.html");
			defaultDetailTemplate = getDefaultResourceTemplate("ArticleDetail.html");

			this.SeoTitle = "{Title}";
			this.SeoDescription = "{Perex} {Text}";

			// Only "en", in any letter case, gets English edit-menu labels; every other editor
			// language gets the default labels.
			switch (editorLanguage.ToLower()) {
				case "en":
					this.editMenuTitle = "Articles";
					this.editMenuAddTitle = "Add article";
					break;
				default:
					this.editMenuTitle = "Články";
					this.editMenuAddTitle = "Přidat článek";
					break;
			}
		}

		protected override String getDefaultTemplate(DObject obj) {
			return getDefaultResourceTemplate("Article.html");
		}

		protected override void createControl() {
			ISelect query = Binder["WM02_Article"];
			if (moduleKey != "") query = query.Where("WM02_ModuleKey={0}", moduleKey);
			query = getSelect(query, "WM02_Date DESC");

			if( ! HasEditorRights("WM02_Article") ) query = query.Where("WM02_Visible = 1");
			

			string placeHolder = "articleItems";
			// The query built above is used only by the list branch; the detail branch loads its
			// object directly by id.
			if (Request[requestIdParamname] != null && Request[requestIdParamname] != "") {
				DObject obj = Binder.GetObject("WM02_Article",Request[requestIdParamname]);
				// A hidden article is shown to editors only, as in the list.
				if (obj != null && obj["Visible"].AsInt32N != 1 && !HasEditorRights("WM02_Article")) obj = null;
				if (obj != null) {
					setSEO(obj);

					// The Image value is an img tag built from ImageURL and Title, each
					// HTML-attribute-encoded, so quotes or angle brackets in a title stay inside
					// the attribute.
					Control detailControl = createTemplateControl(getTemplateContent(this.detailTemplate, this.defaultDetailTemplate, this.detailTemplateFile), obj, ref placeHolder,
						new string[] { "Image" },
						new object[] { "<img class=\"cmsArticleIMG\" src=\"" + HttpUtility.HtmlAttributeEncode(this.Page.ResolveUrl(obj["ImageURL"].AsStringN)) + "\" title=\"" + HttpUtility.HtmlAttributeEncode(obj["Title"].AsStringN) + "\" alt=\"" + HttpUtility.HtmlAttributeEncode(obj["Title"].AsStringN) + "\" />" });
					// image is obsolete sice WM02 release 2, take image from Gallery instead!

					if (detailControl != null) {
						this.Controls.Add(detailControl);

						if (HasEditorRights(obj,  "WM02_Article"))
							createItemEdit(detailControl, "articleItemEdit_" + obj.PrimaryKey, getDetailHref("WM02_Article", obj.PrimaryKey.ToString(), ""));

					}
				}
			} else {
				int pageNum = 0;
				if (Page.Request[PageParamName] != null && Page.Request[PageParamName] != "") pageNum = Convert.ToInt32(Page.Request[PageParamName]);
				// Dashes and spaces in the module key become underscores to form a control id,
				// e.g. module key "news top-1" gives "articlePages_news_top_1".
				string pagesPlaceHolder = "articlePages_" + moduleKey.Replace("-", "_").Replace(" ", "_");

				// Count is the number of all matching articles, not just this page; Pages injects
				// a server PlaceHolder tag that is looked up by id once the items are added.
				Control mainControl = createMainTemplateControl(null, ref placeHolder,
					new string[] { "Count", "Pages" },
					new object[] { query.Objects.Count, "<asp:PlaceHolder id=\"" + pagesPlaceHolder + "\" runat=\"server\" />" });
				this.Controls.Add(mainControl);

				Control itemHolder = StormCMSSystem.FindControlFullRecursive(mainControl, placeHolder);


				if (itemHolder != null) {
					placeHolder = "";
					DObject prevObj = null;

					int index = 0;
					for (int i = 0; i < query.Objects.Count; i++) {
						// Zero-based page window: with pageSize 20 and pageNum 2, items 0–39 are
						// skipped, 40–59 are rendered, and the loop stops at 60.
						if (pageSize > 0 && i >= (pageNum + 1) * pageSize) break;
						if (pageSize > 0 && i < pageNum * pageSize) continue;

						// index is the 1-based position within the current page, while count is
						// the total number of matches.
						index++;

						DObject obj = query.Objects[i];

						Control itemControl = createTemplateControl(getTemplateContent(this.ItemTemplate, defaultItemTemplate, itemTemplateFile), obj, ref placeHolder,
							new string[] { "Image", "prevobj", "index", "count" },
							new object[] { "<img class=\"cmsArticleIMG\" src=\"" + HttpUtility.HtmlAttributeEncode(this.Page.ResolveUrl(obj["ImageURL"].AsStringN)) + "\" title=\"" + HttpUtility.HtmlAttributeEncode(obj["Title"].AsStringN) + "\" alt=\"" + HttpUtility.HtmlAttributeEncode(obj["Title"].AsStringN) + "\" />", prevObj, index, query.Objects.Count });
						// image is obsolete sice WM02 release 2, take image from Gallery instead!

						if (itemControl != null) {
							itemHolder.Controls.Add(itemControl);
							if (HasEditorRights(obj,  "WM02_Article"))
								createItemEdit(itemControl, "articleItemEdit_" + obj.PrimaryKey, getDetailHref("WM02_Article", obj.PrimaryKey.ToString(), ""));
						}
						// The previous item rendered on this page is passed as prevobj to the next
						// item's template; it is null for the first item.
						prevObj = obj;
					}
				}


				// The search starts at this control rather than mainControl, and it finds the
				// pager placeholder only if the main template rendered the Pages value as a server
				// control.
				Control pagesControl = StormCMSSystem.FindControlFullRecursive(this, pagesPlaceHolder);
				if (pagesControl != null) {
					pagesControl.Controls.Add(createPages(pageSize, query.Objects.Count, pageNum, "articlePages"));

				}

				if (HasEditorRights("WM02_Article")) {
					createEditMenu(mainControl, this.editMenuTitle, this.editMenuAddTitle, getDetailHref("WM02_Article", "-1", "ModuleKey=" + moduleKey));
				}
			}
		}


	}
}
