/*
 * Renders a tag cloud from WM20_Cloud rows and scales each item's font size by its Clicks count.
 * createControl first scans all rows for the smallest and largest click counts and passes the row
 * count and that range to the main template. It then adds one item template per row into the
 * container named by the template. Each item gets a CMSSystem.aspx cloud link with its key and the
 * computed size. Editors also get per-item edit links and an add menu.
 */
using System;
using System.Linq;
using DynamicObjects;
using System.Web.UI;

namespace StormCMS.Controls
{
	public class CMCloudControl : ModuleControl
	{
        private int maxFontSize = 35;
        public int MaxFontSize
        {
            get { return maxFontSize; }
            set { maxFontSize = value; }
        }
        private int minFontSize = 10;
        public int MinFontSize
        {
            get { return minFontSize; }
            set { minFontSize = value; }
        }

        public CMCloudControl()
        {
            defaultItemTemplate = this.getDefaultResourceTemplate("CloudItem.html");
        }
		
		protected override string getDefaultTemplate(DObject obj)
		{
			return getDefaultResourceTemplate("Cloud.html");
		}
		
		protected override void createControl()
		{
            this.Controls.Add(new LiteralControl("<!-- CMCloudControl -->"));
            ISelect cloudItems = Binder["WM20_Cloud"];
            cloudItems = getSelect(cloudItems, "WM20_Title");
            
            // -1 means no row seen yet and is reset to 0 below for an empty list; because
            // maxCloudHits starts at 0, negative click counts never raise it.
            int minCloudHits = -1;
            int maxCloudHits = 0;

            foreach (DObject obj in cloudItems.Objects)
            {
                int clicks = obj["Clicks"].AsInt32N;
                if (clicks > maxCloudHits)
                {
                    maxCloudHits = clicks;
                }
                if (minCloudHits == -1 || clicks < minCloudHits)
                {
                    minCloudHits = clicks;
                }
            }
            if (minCloudHits == -1)
            {
                minCloudHits = 0;
            }
			String itemCounterName = "cloudItems";
			Control control = createMainTemplateControl(null, ref itemCounterName, new string[] {"count", "minCloud", "maxCloud"}, cloudItems.Objects.Count, minCloudHits, maxCloudHits);
			this.Controls.Add(control);
			Control cloudControl = StormCMSSystem.FindControlFullRecursive(control, itemCounterName);
			
			itemCounterName = "";
			foreach (DObject obj in cloudItems.Objects)
			{
                // Linear scale: with clicks ranging 5..45, MinFontSize 10 and MaxFontSize 35, an
                // item with 15 clicks gets pct 0.25 and size 10 + round(6.25) = 16. When every row
                // has the same count the range is zero, so pct is 0 and every item gets
                // MinFontSize.
                double pct = maxCloudHits > minCloudHits ? (double)(obj["Clicks"].AsInt32N - minCloudHits) / (double)(maxCloudHits - minCloudHits) : 0;
                int fontSize = minFontSize + (int)Math.Round((maxFontSize - minFontSize) * pct);

                Control tvControl = createTemplateControl(getTemplateContent(ItemTemplate, defaultItemTemplate, itemTemplateFile), obj, ref itemCounterName, new string[] {"cloudUrl", "size"}, "CMSSystem.aspx?cm_action=cloud&amp;id=" + obj.PrimaryKey, fontSize);
				// createTemplateControl may return null; such rows get neither an item nor an edit
				// link.
				if (tvControl != null)
				{
					cloudControl.Controls.Add(tvControl);
					if (HasEditorRights(obj, "WM20_Cloud"))
					{
						createItemEdit(tvControl, "cloudItemEdit_" + obj.PrimaryKey, getDetailHref("WM20_Cloud", obj.PrimaryKey.ToString(), ""));
					}
				}
			}

			if (HasEditorRights("WM20_Cloud"))
			{
				createEditMenu(control, "Cloud Control", "Přidat cloud", getDetailHref("WM20_Cloud", "-1", "ModuleKey=" + moduleKey));
			}
		}

	}
}
