/*
 * Renders a previous/next navigation block for the catalog item whose key arrives in the productId
 * request parameter. createControl queries WM05_Catalog for the module and applies the inherited
 * filter, count and sort settings. It then finds the current item's position in the result and
 * passes its neighbours' keys and WM04_id values to the main template. The list wraps around, so
 * the first item's previous neighbour is the last item and the last item's next neighbour is the
 * first.
 */
using System;
using System.Linq;
using DynamicObjects;
using System.Web.UI;

namespace StormCMS.Controls
{
    public class CMCatalogNavigationControl : ModuleControl
    {
        /// <summary>
        /// Yields -1 when the parameter is missing or empty, and createControl treats -1 as "render
        /// nothing"; a non-numeric value makes Convert.ToInt32 throw.
        /// </summary>
        protected int productId
        {
            get
            {
                if (this.Page.Request["productId"] != null && this.Page.Request["productId"] != "")
                {
                    return Convert.ToInt32(this.Page.Request["productId"]);
                }
                return -1;
            }
        }
       
        public CMCatalogNavigationControl()
        {
        }

        protected override string getDefaultTemplate(DObject obj)
        {
            return getDefaultResourceTemplate("CatalogNavigation.html");
        }

        protected override void createControl()
        {
            if (productId == -1)
            {
                return;
            }

            ISelect products = Binder["WM05_Catalog"].Where("WM05_ModuleKey='" + moduleKey + "'");

            if (dataFilter != "")
            {
                products = products.Where(dataFilter);
            }
            if (dataCount > 0)
            {
                products = products.Top(dataCount);
            }
            if (dataSort != "")
            {
                products = products.Order(dataSort);
            }
            else
            {
                products = products.Order("WM05_Position");
            }
            //Get counter
            String itemCounterName = "";
            Control catalogControl = null;

            DObject product = null;

            int productIndex = -1;

            // Linear search by primary key; when no row matches, productIndex stays -1 and nothing
            // is added.
            for (int loop = 0; loop < products.Objects.Count; loop++)
            {
                product = products.Objects[loop];
                if ((int)product.PrimaryKey == productId)
                {
                    productIndex = loop;
                    break;
                }
            }

            if (productIndex > -1 && product != null)
            {
                DObject prevProduct = product;
                DObject nextProduct = product;

                // Wrap-around example: with 5 items and productIndex 0, previous is index 4 and
                // next is index 1; with productIndex 4, next wraps to index 0. With a single item,
                // both neighbours are the item itself.
                if (productIndex > 0)
                {
                    prevProduct = products.Objects[productIndex - 1];
                }
                else
                {
                    prevProduct = products.Objects[products.Objects.Count - 1];
                }

                if (productIndex < products.Objects.Count - 1)
                {
                    nextProduct = products.Objects[productIndex + 1];
                }
                else
                {
                    nextProduct = products.Objects[0];
                }

                // The six names bind in order to the values after them: zero-based position, total
                // count, then the key and WM04_id of the previous item and of the next item.
                catalogControl = createMainTemplateControl(product, ref itemCounterName, new string[] { "Index", "Count", "PrevCatalogId", "PrevCategoryId", "NextCatalogId", "NextCategoryId" }, productIndex, products.Objects.Count, prevProduct.PrimaryKey, prevProduct["WM04_id"].AsInt32Null_1, nextProduct.PrimaryKey, nextProduct["WM04_id"].AsInt32Null_1);

                this.Controls.Add(catalogControl);
            }
        }

    }
}
