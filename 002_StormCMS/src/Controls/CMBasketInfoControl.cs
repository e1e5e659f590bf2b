/*
 * Renders a short basket summary for the module key: the main template gets the item count and the
 * total price with and without tax, and no item list is built.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.Extensions;
using DynamicObjects;

namespace StormCMS.Controls {
	public class CMBasketInfoControl : ModuleControl {

		public CMBasketInfoControl()
			: base() {
		}

		protected override String getDefaultTemplate(DObject obj) {
			return getDefaultResourceTemplate("BasketInfo.html");
		}

		protected override void createControl() {
			CatalogBasket basket = StormCMSSystem.GetBasket(moduleKey);

			string placeholder = "";
			Control basketControl = createMainTemplateControl(null, ref placeholder,
				new string[] { "Count", "Total", "TotalWithTax" },
				new object[] { basket.Count, basket.Price, basket.PriceWithTax });

			this.Controls.Add(basketControl);
		}
	}
}
