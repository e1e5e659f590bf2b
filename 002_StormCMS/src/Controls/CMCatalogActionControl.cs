/*
 * Lists catalog products whose WM05_Action matches ActionName and lets visitors add them to the
 * basket from the item templates. createControl builds the query, then renders the main template
 * and one item template per product. It also wires any button whose id is basketButton_ plus the
 * product key to addToBasket. On click, addToBasket reads the count and variant inputs that share
 * that id suffix, adds the product to the module's basket and redirects to the same URL.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using DynamicObjects;
using System.Web.UI.HtmlControls;

namespace StormCMS.Controls
{
    public class CMCatalogActionControl : ModuleControl
    {
        string actionName = "";
        int limit = -1;

        /// <summary>
        /// Id patterns for controls inside the item templates; "{id}" is replaced by the product's
        /// primary key, e.g. basketButton_42.
        /// </summary>
        string basketCountId = "basketCount_{id}";
        string basketVariantId = "basketVariant_{id}";
        string basketButtonId = "basketButton_{id}";

        /// <summary>
        /// The preview size is used for ImageUrl; the display size, together with Watermark, is
        /// used for DetailUrl.
        /// </summary>
        int previewWidth = 200;
        int previewHeight = 150;

        int displayWidth = 800;
        int displayHeight = 600;

        string watermark = "";

        public string Watermark {
            get { return watermark; }
            set { watermark = value; }
        }

        public int PreviewWidth
        {
            get { return previewWidth; }
            set { previewWidth = value; }
        }

        public int PreviewHeight
        {
            get { return previewHeight; }
            set { previewHeight = value; }
        }


        public string ActionName
        {
            get { return actionName; }
            set { actionName = value; }
        }
        
        public int Limit
        {
            get { return limit; }
            set { limit = value; }
        }

        public int DisplayWidth
        {
            get { return displayWidth; }
            set { displayWidth = value; }
        }

        public int DisplayHeight
        {
            get { return displayHeight; }
            set { displayHeight = value; }
        }

        public CMCatalogActionControl() :  base()
        {
            defaultItemTemplate=getDefaultResourceTemplate("CatalogActionItem.html");
            dataSort = "WM05_Name";
        }

        protected override String getDefaultTemplate(DynamicObjects.DObject obj)
        {
            return getDefaultResourceTemplate("CatalogAction.html");
        }      

		/// <summary>
		/// Reads the variant input for the product from whichever of the four supported control
		/// types it is, and returns "" when no such control is found.
		/// </summary>
		private string getVariantInput(int id) {
			string itemId = basketVariantId.Replace("{id}", id.ToString());
			Control c = StormCMSSystem.FindControlFullRecursive(this, itemId);
			string value = "";
			if (c != null) {
				if (c is System.Web.UI.HtmlControls.HtmlInputControl) value = ((System.Web.UI.HtmlControls.HtmlInputControl)c).Value;
				if (c is TextBox) value = ((TextBox)c).Text;
				if (c is DropDownList) value = ((DropDownList)c).SelectedValue;
				if (c is System.Web.UI.HtmlControls.HtmlSelect) value = ((System.Web.UI.HtmlControls.HtmlSelect)c).Value;
			}
			return value;
		}

        protected override void createControl()
        {
            int count = 0;

            DynamicObjects.ISelect query = null;
            // With no ActionName no query runs, so the main template gets Count 0 and no items are
            // rendered.
            if (actionName != "")
            {
				// Because the filter uses LIKE, wildcard characters in ActionName act as patterns,
				// e.g. "sale%" matches every action starting with "sale".
				query = Binder["WM05_Catalog"].Where("WM05_Action LIKE {0}", actionName).Order(dataSort);
                if (dataFilter != "") query = query.Where(dataFilter);
				if (!HasEditorRights("WM05_Catalog")) query = query.Where("WM05_Visibility = 1");
                // A positive Limit takes precedence over the module's data count; if neither is
                // positive, all matches are returned.
                if (limit > 0) query = query.Top(limit);
                else if (dataCount > 0) query = query.Top(dataCount);

                // Count is the number of loaded products, so it reflects any Top limit.
                count = query.Objects.Count;
            }


            string placeHolder = "catalogActionItems";
            Control mainControl = createMainTemplateControl(null, ref placeHolder,
                new string[] { "Count"},
                new object[] { count });
            this.Controls.Add(mainControl);

            Control itemHolder = StormCMSSystem.FindControlFullRecursive(mainControl, placeHolder);
            if (actionName != "" && itemHolder != null)
            {
                placeHolder = "";
                foreach (DynamicObjects.DObject o in query.Objects)
                {
                    Control itemControl = createTemplateControl(getTemplateContent(this.itemTemplate, this.defaultItemTemplate, itemTemplateFile), o, ref placeHolder,
                        new string[] { "ImageUrl", "DetailUrl" },
                        new object[] { StormCMSSystem.GetCachedImageURL(o["Image"].AsStringN, previewWidth, previewHeight), StormCMSSystem.GetCachedImageURL(o["Image"].AsStringN, displayWidth, displayHeight, watermark) });


                    itemHolder.Controls.Add(itemControl);

					if (HasEditorRights(o,  "WM05_Catalog"))
						createItemEdit(itemControl, "catalogActionItemEdit_" + o.PrimaryKey, getDetailHref("WM05_Catalog", o.PrimaryKey.ToString(), ""));

                    // zaregistrovani add to basket do itemControleru
                    Control basketButton = StormCMSSystem.FindControlFullRecursive(itemControl, basketButtonId.Replace("{id}", o.PrimaryKey.ToString()));
                    // Handlers are attached each time the items are built, so a click reaches
                    // addToBasket only if the button is recreated with the same id on the
                    // postback. Both HtmlInputButton and Button are supported.
                    if (basketButton != null && basketButton is System.Web.UI.HtmlControls.HtmlInputButton) {
						((System.Web.UI.HtmlControls.HtmlInputButton)basketButton).ServerClick += new EventHandler(addToBasket);
                    }
                    if (basketButton != null && basketButton is Button) {
						((Button)basketButton).Click += new EventHandler(addToBasket);
                    }

					
                }

            }
		}

		protected void addToBasket(Object sender, EventArgs e) {

			string buttonId = ((Control)sender).ID;
			// The product id is the text after the last underscore of the button id, e.g.
			// "basketButton_42" gives 42.
			buttonId = buttonId.Substring(buttonId.LastIndexOf("_") + 1);

			int id = Convert.ToInt32(buttonId);
			string countIdStr = basketCountId.Replace("{id}", id.ToString());
			Control c = StormCMSSystem.FindControlFullRecursive(this, countIdStr);
			// Count stays "1" when no count control exists; only HtmlInputText and TextBox are
			// read.
			string count = "1";
			if (c != null) {
				if (c is System.Web.UI.HtmlControls.HtmlInputText) count = ((System.Web.UI.HtmlControls.HtmlInputText)c).Value;
				if (c is TextBox) count = ((TextBox)c).Text;
			}
			int countInt = 1;
			// A blank or non-numeric count falls back to 1 through the empty catch.
			try {
				countInt = Convert.ToInt32(count);
			} catch {
			}

			StormCMSSystem.GetBasket(moduleKey).AddProduct(id, countInt, -1, getVariantInput(id));
			// The redirect rebuilds the page so the updated basket shows on a normal GET.
			this.Page.Response.Redirect(this.Page.Request.Url.ToString());
		}
    }
}
