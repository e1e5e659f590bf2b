/*
 * Shows the shopping basket for the module key. An empty basket gets the blank template; otherwise
 * the main template is shown with one item template per item, each with an editable count box. Two
 * postback commands act on the same basket: "itemRemove_" plus an item key removes that item, and
 * "countBasket" reads the count boxes back through CountBasket. Both commands redirect to the same
 * URL. The postback methods depend on the basket field that createControl sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using DynamicObjects;
using System.Globalization;
using System.Web.UI.WebControls;
using System.Net.Mail;

namespace StormCMS.Controls
{
    public class CMBasketControl : ModuleControl, IPostBackEventHandler
    {

        private ITemplate blankTemplate;
        private string blankTemplateFile = "";
        /// <summary>
        /// Set by createControl and null until it runs.
        /// </summary>
        protected CatalogBasket basket;

        private string defaultBlankTemplate;

        public CatalogBasket Basket
        {
            get { return basket; }
        }

        [TemplateContainer(typeof(TextTemplateContainer))]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate BlankTemplate
        {
            get {
                return blankTemplate;
            }
            set { 
                blankTemplate = value; }
        }

        public string BlankTemplateFile
        {
            get { return blankTemplateFile; }
            set { blankTemplateFile = value; }
        }


        public CMBasketControl()
        {
            defaultBlankTemplate = getDefaultResourceTemplate("BasketBlank.html");
            defaultItemTemplate = getDefaultResourceTemplate("BasketItem.html");
        }

        protected override String getDefaultTemplate(DObject obj)
        {
            return getDefaultResourceTemplate("Basket.html");
        }

        protected override void createControl()
        {
            // Clearing first means a repeated call replaces the basket view instead of adding a
            // second one beside it.
            Controls.Clear();
            basket = StormCMSSystem.GetBasket(moduleKey);

            string itemsPlaceHolder = "basketItems";

            Control basketControl = null;

            if (basket.Count == 0)
            {
                basketControl = createTemplateControl(getTemplateContent(this.blankTemplate, this.defaultBlankTemplate, this.blankTemplateFile), null, ref itemsPlaceHolder,
                    new string[] { "Basket", "Count", "Total", "TotalWithTax" },
                    new object[] { basket, basket.Count, basket.Price, basket.PriceWithTax });
            }
            else {
                // OnCountBasket is client script that posts "countBasket" back to this control,
                // where RaisePostBackEvent handles it.
                basketControl = createMainTemplateControl(null, ref itemsPlaceHolder,
                    new string[] { "Count", "Total", "TotalWithTax", "OnCountBasket" },
                    new object[] { basket.Count, basket.Price, basket.PriceWithTax, Page.ClientScript.GetPostBackEventReference(this, "countBasket") });
            }

            Controls.Add(basketControl);

            Control itemHolder = StormCMSSystem.FindControlFullRecursive(basketControl, itemsPlaceHolder);
            if (itemHolder != null)
            {

                itemsPlaceHolder = "";
                foreach (CatalogBasket.BasketItem bi in basket.Items.Values)
                {
                    // The id countEdit_ plus the item key is what CountBasket looks up to read the
                    // typed count back.
                    string inputCountHtml = "<input id=\"countEdit_" + bi.ItemKey + "\" type=\"text\" value=\"" + bi.Count + "\" class=\"pocet-kosik-detail\" runat=\"server\" />";
                    // OnItemRemove posts back "itemRemove_" plus the item key, e.g.
                    // "itemRemove_17".
                    itemHolder.Controls.Add(createTemplateControl(getTemplateContent(this.itemTemplate, this.defaultItemTemplate, itemTemplateFile), bi.Catalog, ref itemsPlaceHolder,
                        new string[] { "Item", "Count", "Total", "TotalWithTax", "CountEdit","OnItemRemove","ItemVariant" },
                        new object[] { bi, bi.Count, bi.Price, bi.PriceWithTax, inputCountHtml, Page.ClientScript.GetPostBackEventReference(this, "itemRemove_" + bi.ItemKey), bi.VariantText }));
                }
            }
        }


        public void RaisePostBackEvent(String eventArgument)
        {

            string removeCommand = "itemRemove_";
            if (eventArgument.StartsWith(removeCommand))
            {

                // The rest of the argument, e.g. "17", is used as the key into basket.Items.
                string key = eventArgument.Substring(removeCommand.Length);

                // The key may already be gone, e.g. after a repeated click; Remove then does nothing.
                basket.Items.Remove(key);

                // pokud je košík prázdný, odstraním ho z logovaného uživatele
                if (basket.Count == 0 && StormCMSSystem.LoggedContact != null)
                {
                    // Once the last item is gone, the basket reference stored on the logged-in
                    // contact is cleared and saved.
                    StormCMSSystem.LoggedContact["Basket"].Value = "";
                    StormCMSSystem.LoggedContact.Save();
                }
                basket.UpdateBasket();
                // Redirecting to the same URL reloads the page with the updated basket; passing
                // true ends the current response here.
                this.Response.Redirect(this.Request.Url.ToString(), true);
                return;
            }

            string countCommand = "countBasket";
            if (eventArgument.StartsWith(countCommand))
            {
                CountBasket();
                // Passing false lets the current request keep running after the redirect is set.
                this.Response.Redirect(this.Request.Url.ToString(), false);
            }


        }

        /// <summary>
        /// Both "," and "." are mapped to the current culture's decimal separator, so "1,5" and
        /// "1.5" both give 1.5. Items whose count box is not found keep their count.
        /// </summary>
        public void CountBasket()
        {
            foreach (CatalogBasket.BasketItem bi in basket.Items.Values)
            {
                string inputCountEditId = "countEdit_" + bi.ItemKey;
                Control c = StormCMSSystem.FindControlFullRecursive(this, inputCountEditId);
                if (c != null && c is System.Web.UI.HtmlControls.HtmlInputControl)
                {
                    double countEdit = 1;
                    string numberSep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                    try
                    {
                        countEdit = Convert.ToDouble(((System.Web.UI.HtmlControls.HtmlInputControl)c).Value.Replace(",",numberSep).Replace(".", numberSep));
                    }
                    catch
                    {
                        // On the first value that cannot be parsed, e.g. "abc", a message is shown
                        // and the method returns without calling UpdateBasket. Counts already set
                        // on earlier items in the loop stay on those items.
                        StormCMSSystem.AddClientMessage(this.Page,"Chybně zadaný počet","");
                        return;
                    }
                    bi.Count = countEdit;
                }
            }
            basket.UpdateBasket();
        }
    }
}
