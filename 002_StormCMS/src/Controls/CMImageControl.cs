/*
 * Shows the first WM03_Gallery row for moduleKey as a single cached image, sized to DisplayWidth
 * by DisplayHeight and carrying the optional watermark. When no row exists, it renders an empty
 * div with class blankImage. Editors get an edit link to the row, or a new-row link preset with
 * the module key.
 */
using System;
using System.Linq;
using DynamicObjects;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace StormCMS.Controls
{
	public class CMImageControl : ModuleControl
	{
        private int displayWidth = 800;
        public int DisplayWidth
        {
            get { return displayWidth; }
            set { displayWidth = value; }
        }

        private int displayHeight = 600;
        public int DisplayHeight
        {
            get { return displayHeight; }
            set { displayHeight = value; }
        }

        private string watermark = "";
        public string Watermark
        {
            get { return watermark; }
            set { watermark = value; }
        }


		public CMImageControl()
		{
		}
		
		protected override string getDefaultTemplate(DObject obj)
		{
		    return "<div runat=\"server\">&nbsp;<img src=\"{ImageUrl}\" alt=\"\" title=\"{Title}\" /></div>";
		}
		
		protected override void createControl()
		{
			// Any further rows with the same key are ignored; no sort is applied, so which row
			// comes first is up to the query's default order.
			ISelect item = Binder["WM03_Gallery"].Where("WM03_ModuleKey='" + moduleKey + "' ");
			
			String itemCounterName = "";
			Control control;
            DObject obj = null;
            if (item.Objects.Count > 0)
            {
                obj = item.Objects[0];
            }

            if (obj != null)
            {
                control = createMainTemplateControl(obj, ref itemCounterName, new string[] { "ImageUrl" }, StormCMSSystem.GetCachedImageURL(obj["Image"].AsStringN, displayWidth, displayHeight, watermark));
            }
            else
            {
                control = new System.Web.UI.HtmlControls.HtmlGenericControl("div");
                ((System.Web.UI.HtmlControls.HtmlGenericControl)control).Attributes.Add("class", "blankImage");
            }
			this.Controls.Add(control);

            // Rights are checked even with a null row, so editors can create the missing image for
            // this key.
            if (HasEditorRights(obj, "WM03_Gallery"))
			{
                if (obj != null)
                {
                    createItemEdit(control, "imageItemEdit_" + obj.PrimaryKey, getDetailHref("WM03_Gallery", obj.PrimaryKey.ToString(), ""));
                }
                else
                {
                    createItemEdit(control, "imageItemEdit_" + this.UniqueID, getDetailHref("WM03_Gallery", "-1", "ModuleKey=" + moduleKey));
                }
			}
		}

    }
}
