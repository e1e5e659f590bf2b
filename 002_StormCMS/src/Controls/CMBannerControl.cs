/*
 * Picks banners of one type from campaigns that are active and inside their date window,
 * optionally limited to a tree category, in random order. Each chosen banner is rendered through
 * the main template with its file type, full URL, size, position and the total count. Editors get
 * an edit link on each banner.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.Extensions;
using DynamicObjects;
using System.Web.UI.WebControls;

namespace StormCMS.Controls
{
    public class CMBannerControl : ModuleControl
    {
		private string bannerType = "";
        private int width = -1;
        private int height = -1;
        /// <summary>
        /// When set, only banners assigned to the category whose id comes from this URL parameter
        /// are shown; a missing parameter gives id "-1".
        /// </summary>
        private string treeParamName = "";

        public string TreeParamName {
            get { return treeParamName; }
            set { treeParamName = value; }
        }

        public int Height
        {
            get { return height; }
            set { height = value; }
        }

        public int Width
        {
            get { return width; }
            set { width = value; }
        }

        public string BannerType
        {
            get { return bannerType; }
            set { bannerType = value; }
        }
    

	  public CMBannerControl(): base()
        {
        }

        protected override String getDefaultTemplate(DObject obj)
        {
		return getDefaultResourceTemplate("Banner.html");
        }

        protected override void createControl()
        {
            ISelect query = Binder["WM22_Banner"];
            query = query.Join("WM21_Campaign", "WM21_id = WM22_WM21_id", false);
            query = query.Where("WM21_activity=1 AND WM22_Type={0} AND ( WM21_Start IS NULL OR WM21_Start <= getdate() ) AND ( WM21_End IS NULL OR WM21_End > getdate() ) ", bannerType);
            if (!string.IsNullOrEmpty(treeParamName))
            {
                string treeID = UrlHelper.GetParam(treeParamName) ?? "-1";
                query = query.Join("WM41_BannerInCategory", "WM41_WM22_id=WM22_id", false).Where("WM41_WM04_id = {0}", treeID);
            }
           
            // Ordering by newid() makes the database return rows in random order, so each request
            // can pick different banners.
            query = getSelect(query , "newid()");
            // MathHelper.RandomInt(1, 4) plus DataCount rows are fetched. The fetched set is then
            // sorted by WM22_Priority descending, so higher-priority banners among the random
            // picks come first.
            int count = MathHelper.RandomInt(1, 4);
            if (DataCount > 0) count += DataCount;
            // totalCount counts all matching banners before Top limits the query.
            int totalCount = query.Objects.Count;
            query = query.Top(count);
            DObjectList dList = query.Objects;
            dList.Sort("WM22_Priority", System.ComponentModel.ListSortDirection.Descending);
          
            
            int index = 0;
            // Only DataCount banners are rendered, or a single banner when DataCount is not
            // positive.
            count = 1;
            if (DataCount > 0) count = DataCount;
            foreach(DynamicObjects.DObject o in dList){
                if (index >= count) return;
                index ++;
				string imagePath = o["Banner"].AsStringN;
				int dot = imagePath.LastIndexOf(".");
				// The file type is the lower-cased text after the last dot, e.g. "img/top.PNG"
				// gives "png"; with no dot it stays "jpg".
				string fileType = "jpg";
				if (dot > -1)
				{
					fileType = imagePath.Substring(dot + 1).ToLower();
				}
				string placeholder ="";
                string fullUrl = StormCMSSystem.GetFullUrl(imagePath, this.Page);
                // Everything from the last "#" on is dropped, e.g. "a.swf#x" becomes "a.swf".
                if (fullUrl.Contains("#"))
                {
					int clearIndex = fullUrl.LastIndexOf("#");
                    fullUrl = fullUrl.Substring(0, clearIndex);
                }
				Control container = createMainTemplateControl(o, ref placeholder, new string[] { "FileType", "FullUrl", "width","height", "index","totalCount" }, new object[] { fileType, fullUrl, width, height, index, totalCount });
				this.Controls.Add(container);

				if (HasEditorRights(o, "WM22_Banner")) {
					createItemEdit(container, "contentItemEdit_" + o.PrimaryKey, getDetailHref("WM22_Banner", o.PrimaryKey.ToString(), null));
				}
            }
        }
    }
}
