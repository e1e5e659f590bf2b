/*
 * Builds the default template as an admin entry link: to ~/admin/ when the AdminDetailPage setting
 * contains "/admin/", to ~/Admin.aspx for a logged-in user, otherwise back to the current page
 * with cm_action=login. The link shows the ImageUrl image when set, else the text.
 */
using System;
using System.Linq;
using System.Web.UI;
using StormCMS;

namespace StormCMS.Controls {
	public class CMSystemLinkControl : ModuleControl {

		string imageUrl = "";
		int systemTreeId = -1;
		public string ImageUrl {
			get { return imageUrl; }
			set { imageUrl = value; }
		}

		public int SystemTreeId {
			get { return systemTreeId; }
			set { systemTreeId = value; }
		}

		public CMSystemLinkControl() {
		}

		protected override string getDefaultTemplate(DynamicObjects.DObject obj) {
			string tpl = "<a class=\"admin-enter\" rel=\"nofolow\" href=\"";
			URL link = new URL(Page.Request.Url.ToString());
			// This check comes first and ignores login state, so with such a setting anonymous
			// visitors also get ~/admin/; ToLower makes it case-insensitive.
			if(StormCMSSystem.Settings[CMSSettings.SettingsType.AdminDetailPage].ToLower().Contains("/admin/")) { 
				tpl += Page.ResolveUrl("~/admin/") + " \">";
			} else if (EvnoTia.StormSystem.LoggedUser != null) {
				tpl += Page.ResolveUrl("~/Admin.aspx") + " \">";
			} else {
				// Anonymous visitors get the current page with cm_action=login; the URL is
				// HTML-encoded because it goes into an HTML attribute.
				link.Query["cm_action"] = "login";
				tpl += System.Web.HttpUtility.HtmlEncode(link.FullURL) + "\">";
			}
			if (imageUrl != "") {
				tpl += "<img src=\"" + Page.ResolveUrl(imageUrl) + "\" class=\"admin-enter-img\" title=\"Administrace\" alt=\"Administrace\" />";
			} else {
				tpl += "Administrace";
			}
			tpl += "</a>";
			return tpl;
		}
	}
}
