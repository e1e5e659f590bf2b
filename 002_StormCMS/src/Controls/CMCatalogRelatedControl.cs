/*
 * Lists the catalog products linked to ParentProduct through WM06_RelatedProducts rows, joined to
 * WM05_Catalog rows with activity 1. The main template receives the row count and holds a
 * container, named through itemCounterName, that receives one item template per shown product.
 * Each item gets a link that sets productId in the current URL and a cached preview image. Editors
 * get an add menu, and they get per-item edit links only when this control sits inside another
 * ModuleControl.
 */
using System;
using System.Linq;
using DynamicObjects;
using System.Web.UI;

namespace StormCMS.Controls
{
	public class CMCatalogRelatedControl : ModuleControl
	{
        /// <summary>
        /// Key of the product whose related items are listed; it goes into both the query and the
        /// add link's preset values.
        /// </summary>
        private int parentProduct = -1;
        public int ParentProduct
        {
            get { return parentProduct; }
            set { parentProduct = value; }
        }

        private int previewWidth = 200;
        public int PreviewWidth
        {
            get { return previewWidth; }
            set { previewWidth = value; }
        }

        private int previewHeight = 150;
        public int PreviewHeight
        {
            get { return previewHeight; }
            set { previewHeight = value; }
        }
        
        public CMCatalogRelatedControl()
        {
            defaultItemTemplate = this.getDefaultResourceTemplate("CatalogRelatedItem.html");
            // Menu labels depend on editorLanguage: "en" in any letter case gives the English
            // labels, and any other value gives the Czech ones.
            string lang = editorLanguage.ToLower();
            if (lang == "en")
            {
                editMenuTitle = "Related products";
                editMenuAddTitle = "Add";
            }
            else
            {
                editMenuTitle = "Související produkty";
                editMenuAddTitle = "Přidat";
            }
        }

        protected override string getDefaultTemplate(DObject obj)
		{
			return getDefaultResourceTemplate("CatalogRelated.html");
		}
		
		protected override void createControl()
		{
			// Walks up the control tree to the nearest ModuleControl ancestor; the result is used
			// below only to decide whether per-item edit links are shown.
			ModuleControl parentControl = null;
			Control parent = this.Parent;
			while (parent != null)
			{
				if (parent is ModuleControl)
				{
					parentControl = (ModuleControl)parent;
					break;
				}
				parent = parent.Parent;
			}
			
			ISelect products = Binder["WM06_RelatedProducts"].Where("WM06_WM05_parent=" + parentProduct);
			products = products.Join("WM05_Catalog", "WM05_id=WM06_WM05_related and WM05_activity=1", false);
			
			String itemCounterName = "catalogActionItems";
			// Count is the joined row count, which can exceed the number of items rendered because
			// rows without a linked product, or with hidden products for non-managers, are skipped
			// below.
			Control catalogControl = createMainTemplateControl(null, ref itemCounterName, new string[] { "Count" }, products.Objects.Count);
			this.Controls.Add(catalogControl);
			
			// createMainTemplateControl takes the name by ref, so this lookup uses whatever
			// container name it leaves there.
			Control catalogItems = StormCMSSystem.FindControlFullRecursive(catalogControl, itemCounterName);
			if (HasEditorRights("WM06_RelatedProducts"))
			{
                createEditMenu(catalogControl, editMenuTitle, editMenuAddTitle, getDetailHref("WM06_RelatedProducts", "-1", "WM05_parent=" + parentProduct));
            }

            // With no rows, the parent is hidden for visitors but kept for editors, so the add
            // menu stays reachable.
            if (products.Objects.Count == 0 && !HasEditorRights("WM06_RelatedProducts"))
            {
                HideParent();
            }

			if (catalogItems != null)
			{
                // Counts only rendered items from 1, so the template's index has no gaps when
                // products are skipped.
                int loop = 1;
				foreach (DObject product in products.Objects)
				{
					if (!product["WM05_related"].IsNullOrDBNull)
					{
                        //Zobrazit? && Publikovat?
                        if (product["WM05_related"].LinkObject["Visibility"].AsInt32N == 1 ||
                            StormCMSSystem.LoggedUser != null && StormCMSSystem.LoggedUser.IsInGroups(true, "Administrators", "Managers"))
                        {
                            // Url is built by URL.ChangeQuery from the current request URL with
                            // productId set to the related product's key, so the link shows that
                            // product on the same page; ImageUrl is a cached image sized
                            // PreviewWidth by PreviewHeight.
                            catalogControl = createTemplateControl(getTemplateContent(itemTemplate,defaultItemTemplate, itemTemplateFile), product["WM05_related"].LinkObject, ref itemCounterName, new string[] { "Url", "ImageUrl", "index" }, URL.ChangeQuery(this.Page.Request.Url.ToString(), "productId=" + product["WM05_related"].AsInt32Null_1), StormCMSSystem.GetCachedImageURL(product["WM05_related"].LinkObject["Image"].AsStringN, previewWidth, previewHeight), loop);
						    catalogItems.Controls.Add(catalogControl);
						    // Edit rights are checked per row, and only when an enclosing
						    // ModuleControl was found above.
						    if (parentControl != null && HasEditorRights(product, "WM06_RelatedProducts"))
						    {
							    createItemEdit(catalogControl, "catalogItemEdit_" + product.PrimaryKey, getDetailHref("WM06_RelatedProducts", product.PrimaryKey.ToString(), null));
						    }
                            loop++;
                        }
                    }
				}
			}
		}

    }
}
