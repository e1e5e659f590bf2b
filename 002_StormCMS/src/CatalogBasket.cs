/*
 * Keeps a catalog shopping basket whose items are keyed by generated strings, works out its net
 * and gross totals with an optional percentage or fixed discount, and stores the basket as JSON on
 * the logged-in contact. AddProduct, RemoveProduct and AddReservation find matching items through
 * GetItem, and item changes are announced through the static OnItemChange event. OnBasketUpdate
 * signals a change to the basket as a whole. Each BasketItem holds a back-reference to its basket
 * so that its Count setter can raise events, and InitDeserialize restores that reference after a
 * JSON restore. Postbacks built by GetEventReference come back through DoEvent to remove items or
 * apply edited counts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DynamicObjects;
using System.IO;
using Newtonsoft.Json;
using EvnoTia;
using StormCMS.Controls;
using System.Web.UI;
namespace StormCMS
{
    /// <summary>
    /// Košík pro katalog
    /// </summary>
    [Serializable]
    public class CatalogBasket : IController
    {
        /// <summary>
        /// Percentage taken off both discounted totals; setting it through the property zeroes
        /// discountPrice, so only one discount kind is set at a time.
        /// </summary>
        private double discountPercent;

        public double DiscountPercent
        {
            get { return discountPercent; }
            set
            {
                discountPercent = value;
                discountPrice = 0;
            }
        }

        /// <summary>
        /// Fixed amount subtracted from the totals; setting it through the property zeroes
        /// discountPercent.
        /// </summary>
        private double discountPrice;

        public double DiscountPrice
        {
            get { return discountPrice; }
            set
            {
                discountPrice = value;
                discountPercent = 0;
            }
        }

        /// <summary>
        /// Počet produktů v košíku
        /// </summary>
        public double Count
        {
            // Sums item counts, so an empty basket gives 0 and a reservation item contributes the
            // sum of its reservation counts.
            get
            {
                double ret = 0;
                foreach (BasketItem b in items.Values)
                {
                    ret += b.Count;
                }
                return ret;
            }
        }

        /// <summary>
        /// Cena za všechny produkty v košíku bez daně
        /// </summary>
        public double Price
        {
            // Sums net item prices and then applies one discount, with the percentage checked
            // first. For example, items worth 1000 at 10 percent give 900, and a fixed discount of
            // 1200 gives Math.Max(0, -200) = 0.
            get
            {
                double ret = 0;
                foreach (BasketItem item in items.Values)
                {
                    ret += item.Price;
                }
                if (discountPercent != 0) return ret * (1 - discountPercent / 100);
                if (discountPrice != 0) return Math.Max(0, ret - discountPrice);
                return ret;
            }
        }

        /// <summary>
        /// Cena za všechny produkty v košíku s daní
        /// </summary>
        public double PriceWithTax
        {
            // Same rule as Price, applied to the gross item prices.
            get
            {
                double ret = 0;
                foreach (BasketItem item in items.Values)
                {
                    ret += item.PriceWithTax;
                }
                if (discountPercent != 0) return ret * (1 - discountPercent / 100);
                if (discountPrice != 0) return Math.Max(0, ret - discountPrice);
                return ret;
            }
        }

        public double PriceWithTaxBeforeDiscount
        {
            get
            {
                // Gross sum that ignores both discount fields.
                double ret = 0;
                foreach (BasketItem item in items.Values)
                {
                    ret += item.PriceWithTax;
                }
                return ret;
            }
        }

        /// <summary>
        /// Keyed by ItemKey values from GetItemKey, not by product id, so one product can have
        /// several entries that differ in price category or variant.
        /// </summary>
        private Dictionary<string, BasketItem> items = new Dictionary<string, BasketItem>();

        public Dictionary<string, BasketItem> Items
        {
            get { return items; }
        }

        private string moduleKey = "";

        /// <summary>
        /// moduleKey modulu katalog, ve kterem se nachazi produkty v kosiku
        /// </summary>
        public string ModuleKey
        {
            get { return moduleKey; }
            set { moduleKey = value; }
        }

        /// <summary>
        /// Created as a case-sensitive list in the parameterless constructor; SetOrderAttributes
        /// adds names to it.
        /// </summary>
        private ParamList orderAttributes;

        public ParamList OrderAttributes
        {
            get { return orderAttributes; }
        }

        public CatalogBasket()
        {
            orderAttributes = new ParamList();
            orderAttributes.IgnoreCase = false;
        }

        /// <summary>
        /// Chains to the parameterless constructor so that orderAttributes exists before the module
        /// key is set.
        /// </summary>
        public CatalogBasket(string moduleKey)
            : this()
        {
            this.moduleKey = moduleKey;
        }

        /// <summary>
        /// Must run after the basket is rebuilt from JSON. It sets each item's basket
        /// back-reference, which the Count setter needs, and resets both cached prices to -1 so
        /// that prices are worked out again from the current catalog data. Handlers receive a
        /// Deserialize event for each item.
        /// </summary>
        public void InitDeserialize()
        {
            foreach (var item in items)
            {
                item.Value.basket = this;
                item.Value.Price = -1;
                item.Value.PriceWithTax = -1;
                doItemChange(item.Value, BasketItemEventType.Deserialize);
            }
        }
        public void UpdateBasket()
        {
            if (OnBasketUpdate != null) OnBasketUpdate(this, new EventArgs());
            // The basket is written only when a contact is logged in and the basket holds a
            // non-zero count; an empty basket leaves the stored copy as it is.
            if (StormCMSSystem.LoggedContact != null && Count > 0)
            {

                try
                {
                    Newtonsoft.Json.JsonSerializer serializer = new Newtonsoft.Json.JsonSerializer();
                    StringBuilder sb = new StringBuilder();
                    using (StringWriter sw = new StringWriter(sb))
                    {
                        {

                            serializer.Serialize(sw, this);

                        }
                    }
                    // The whole basket is stored as JSON text in the contact's Basket field.
                    // RemoveProduct and Clear reset this field to an empty string.
                    StormCMSSystem.LoggedContact["Basket"].Value = sb.ToString();
                    StormCMSSystem.LoggedContact.Save();
                }
                catch (Exception ex)
                {
                    // Serialization or save failures are wrapped, logged and not rethrown, so the
                    // caller continues.
                    StormCMSSystem.LogException(new Exception("Chyba serializace košíku", ex));
                }
            }
        }

        public BasketItem AddProduct(int id, int count, int priceCategory, string variant)
        {
            // Passes a variantId of -1, so GetItem only matches items that have no catalog
            // variant.
            return AddProduct(id, count, priceCategory, -1, variant);
        }

        public BasketItem AddProduct(int id, int count, int priceCategory, int variantId, string variantstring)
        {
            return AddProduct(id, (double)count, priceCategory, variantId, variantstring);
        }
        public BasketItem AddProduct(int id, double count, int priceCategory, int variantId, string variantstring)
        {
            DObject variant = null;
            // The variant object is loaded only for a positive id and only when the WM34_Variant
            // definition exists; otherwise the item is built without one.
            if (variantId > 0 && StormSystem.Binder.Definition.DefinitionByName("WM34_Variant", true, false) != null)
                variant = StormSystem.Binder.GetObject("WM34_Variant", variantId);
            BasketItem item = null;
            // The search and the insert run under one lock on items, so two adds of the same
            // product through this method cannot both create a new entry.
            lock (items)
            {
                item = GetItem(id, priceCategory, variantId, variantstring);
                if (item != null)
                {
                    // Goes through the Count setter, which clamps the value at 0 and raises a
                    // ChangeItem event.
                    item.Count += count;
                }
                else
                {
                    DObject product = StormSystem.Binder.GetObject("WM05_Catalog", id);
                    DObject priceCat = null;
                    // A positive id is looked up as a WM19_CatalogPrice object first and then as a
                    // WM18_PriceCategory object. Zero or a negative id means no price category.
                    if (priceCategory > 0)
                    {
                        priceCat = StormSystem.Binder.GetObject("WM19_CatalogPrice", priceCategory);
                        if (priceCat == null)
                            priceCat = StormSystem.Binder.GetObject("WM18_PriceCategory", priceCategory);
                    }

                    // When no product object is found, nothing is added and the method returns
                    // null.
                    if (product != null)
                    {
                        item = new BasketItem(product, count, priceCat, variant, variantstring, this);

                        string key = BasketItem.GetItemKey(id);
                        // Random keys are drawn again until one is unused in this basket.
                        while (items.ContainsKey(key))
                        {
                            key = BasketItem.GetItemKey(id);
                        }
                        item.ItemKey = key;

                        items.Add(key, item);
                    }
                }
            }
            // AddItem is raised both for a new entry and for an existing entry whose count was
            // raised.
            doItemChange(item, BasketItemEventType.AddItem);
            if (OnBasketUpdate != null) OnBasketUpdate(this, new EventArgs());


            return item;

        }
        public void RemoveProduct(int id, int priceId, int variantId, string variant)
        {
            // Uses the same matching rules as AddProduct; when nothing matches, only
            // OnBasketUpdate is raised.
            BasketItem item = GetItem(id, priceId, variantId, variant);
            if (item != null)
            {
                items.Remove(item.ItemKey);
                doItemChange(item, BasketItemEventType.RemoveItem);
            }
            if (OnBasketUpdate != null) OnBasketUpdate(this, new EventArgs());
            // The stored copy on the contact is cleared here only when the basket has become
            // empty.
            if (Count == 0 && StormCMSSystem.LoggedContact != null)
            {
                StormCMSSystem.LoggedContact["Basket"].Value = "";
                StormCMSSystem.LoggedContact.Save();
            }


        }
        /// <summary>
        /// Static, so each handler receives changes from every basket; the basket is the sender and
        /// is also passed in the arguments.
        /// </summary>
        public static event BasketItemEventHandler OnItemChange;
        /// <summary>
        /// Vyvolá se pri zmene obsahu košíku (přidání/odebrání položky, zvyšení/snížení množství)
        /// </summary>
        public static event EventHandler OnBasketUpdate;

        /// <summary>
        /// Přidá rezervací (pokoj) k ubytování v hotelu
        /// </summary>
        /// <param name="id">ID objektu ubytování</param>
        /// <param name="priceId">ID cenové kategorie</param>
        /// <param name="variant">Název verze ubytování</param>
        /// <param name="count">Pocet opakování rezervace (velikost pokoje)</param>
        /// <param name="reservationIds">Pole ID objektů pokoje</param>
        public BasketItem AddReservation(int id, int priceId, string variant, int count, int[] reservationIds, bool standing, bool inplace)
        {
            // Adds the product with a count of 0, which finds or creates the item without changing
            // its count. From then on, the item's Count is taken from its reservations.
            BasketItem item = AddProduct(id, 0, priceId, variant);
            foreach (int reservationId in reservationIds)
            {
                if (standing)
                {
                    // For standing reservations, count is added to each reservation. A new
                    // reservation starts with Count 1, so added is lowered by one. For example,
                    // count 3 on a new id gives 1 + 2 = 3, and on an existing id with 3 it gives
                    // 6.
                    int added = count;
                    if (!item.Reservations.ContainsKey(reservationId))
                    {
                        item.Reservations.Add(reservationId, new BasketReservation(StormSystem.Binder.GetObject("WM17_Rezervation", reservationId), item.Catalog, priceId, standing, inplace));
                        added--;
                    }
                    item.Reservations[reservationId].Count += added;
                }
                else
                {
                    // A reservation that is not standing is toggled: an id already present is
                    // removed, and an absent id is added.
                    if (item.Reservations.ContainsKey(reservationId))
                    {
                        item.Reservations.Remove(reservationId);
                        // When the last reservation is removed, the whole product is taken out of
                        // the basket using variantId -1, the same way AddProduct created it.
                        if (item.Reservations.Count == 0)
                            RemoveProduct(id, priceId, -1, variant);
                    }
                    else
                    {
                        item.Reservations.Add(reservationId, new BasketReservation(StormSystem.Binder.GetObject("WM17_Rezervation", reservationId), item.Catalog, priceId, standing, inplace));
                    }
                }
            }
            // The AddRezervation event is raised even when the item has just been removed from the
            // basket.
            doItemChange(item, BasketItemEventType.AddRezervation);
            return item;

        }

        /// <summary>
        /// Empties the basket and both discounts and clears the stored copy on the contact; no
        /// events are raised.
        /// </summary>
        public void Clear()
        {
            items.Clear();
            discountPercent = 0;
            discountPrice = 0;
            if (StormCMSSystem.LoggedContact != null)
            {
                StormCMSSystem.LoggedContact["Basket"].Value = "";
                StormCMSSystem.LoggedContact.Save();
            }
        }

        /// <summary>
        /// Returns the first item that matches the product id, price category, catalog variant and
        /// variant text.
        /// </summary>
        public BasketItem GetItem(int id, int priceId, int variantId, string variant)
        {

            foreach (BasketItem b in items.Values)
            {
                if ((int)b.Catalog.PrimaryKey == id)
                {
                    // An item with a price category matches only its own category id, and an item
                    // without one matches only a priceId of -1 or less. For example, an item
                    // without a category matches a priceId of -1 but not 0. The variant id follows
                    // the same rule.
                    if (b.PriceCategory != null || priceId <= -1)
                    {
                        if (b.PriceCategory == null || priceId == (int)b.PriceCategory.PrimaryKey)
                        {
                            if (b.ProductVariant != null && b.ProductVariant.CatalogVariant != null || variantId <= -1)
                            {
                                if (b.ProductVariant == null || b.ProductVariant.CatalogVariant == null || variantId == (int)b.ProductVariant.CatalogVariant.PrimaryKey)
                                {
                                    // A null variant is compared as an empty string, which is the
                                    // default of BasketItem.variant.
                                    if (variant == null)
                                    {
                                        variant = "";
                                    }
                                    if (b.Variant == variant)
                                    {
                                        return b;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }


        public void SetOrderAttributes(params string[] names)
        {
            // Adds each missing name with an empty value and keeps the values of names already
            // present.
            foreach (var n in names)
            {
                if (orderAttributes.Keys.IndexOf(n) == -1)
                {
                    orderAttributes[n] = "";
                }
            }
        }
        /// <summary>
        /// Raises OnItemChange when any handler is attached; the return value is always true.
        /// </summary>
        private bool doItemChange(BasketItem item, BasketItemEventType type)
        {
            if (OnItemChange != null)
            {
                BasketItemEventArgs args = new BasketItemEventArgs(item, type, this);
                OnItemChange(this, args);
            }
            return true;
        }

        public string[] GetEventNames()
        {
            // The asterisk stands for the item key that DoEvent reads after the prefix.
            return new string[] { "OnItemRemove_*", "OnCountBasket" };
        }

        public void DoEvent(object sender, ControllerEventArgs e)
        {
            if (e.EventName.ToLower().StartsWith("onitemremove_"))
            {
                // 13 is the length of "onitemremove_", so for "OnItemRemove_42_123456" the key is
                // "42_123456".
                string key = e.EventName.Substring(13);
                // Unknown keys are ignored. This removal raises no events and does not change the
                // copy stored on the contact.
                if (items.ContainsKey(key))
                {
                    items.Remove(key);
                    e.RefreshUrl = true;
                }
            }
            // Reads every posted field whose name ends with "CountEdit_" plus an item key and
            // applies it as the new count. An empty or non-numeric value leaves the count as it is.
            if (e.EventName.ToLower() == "oncountbasket")
            {
                foreach (string key in items.Keys)
                {
                    foreach (string formKey in e.Page.Request.Form.AllKeys)
                    {
                        if (formKey.EndsWith("CountEdit_" + key))
                        {
                            int newCount;
                            // Counts are parsed as int, so a fractional count cannot be entered
                            // here. A negative number becomes 0 in the Count setter, and the item
                            // stays in the basket.
                            if (int.TryParse(e.Page.Request.Form[formKey], out newCount) && newCount != items[key].Count)
                            {
                                items[key].Count = newCount;
                            }
                        }
                    }
                }
                // The page is refreshed and OnBasketUpdate is raised even when no count changed.
                e.RefreshUrl = true;
                if (OnBasketUpdate != null) OnBasketUpdate(this, new EventArgs());
            }
        }

        public string GetEventReference(Page page, string eventName, params object[] parameters)
        {
            // Only removal events get a postback script; the parameter must be the item's ItemKey.
            if (eventName.ToLower().StartsWith("onitemremove"))
            {
                if (page == null)
                    throw new Exception("Page je null");
                if (page.ClientScript == null)
                    throw new Exception("Page.ClientScript je null");
                if (parameters.Length != 1)
                    throw new Exception("Chyba controlleru: CatalogBasket.OnItemRemove musí mít právě jeden parametr (itemkey položky)");
                // The argument uses the same "OnItemRemove_" plus key format that DoEvent takes
                // apart.
                return page.ClientScript.GetPostBackEventReference(page, "OnItemRemove_" + parameters[0].ToString());
            }
            // Event names other than removal get an empty string.
            return "";
        }


        /// <summary>
        /// One basket entry for a product, with an optional price category, variant and hotel
        /// reservations.
        /// </summary>
        [Serializable]
        public class BasketItem
        {
            /// <summary>
            /// GetItem casts the PrimaryKey of this object to int when it compares product ids.
            /// </summary>
            internal DynamicObjects.DObject catalog;
            /// <summary>
            /// Produkt katalogu
            /// </summary>
            public DynamicObjects.DObject Catalog
            {
                get { return catalog; }
                set { catalog = value; }
            }

            internal DynamicObjects.DObject priceCategory;
            /// <summary>
            /// Cenová kategorie produktu
            /// </summary>
            public DynamicObjects.DObject PriceCategory
            {
                get { return priceCategory; }
                set { priceCategory = value; }
            }

            /// <summary>
            /// When this has a price, it takes precedence over productVariant and the product
            /// itself in Price and ItemPriceWithTax.
            /// </summary>
            internal DynamicObjects.DObject catalogVariant;
            /// <summary>
            /// Back-reference that the Count setter needs to raise events; after deserialization it
            /// is set by InitDeserialize.
            /// </summary>
            internal CatalogBasket basket;
            /// <summary>
            /// Used only while the item has no reservations.
            /// </summary>
            private double count;

            internal StormCMS.Controls.CMCatalogControl.ProductVariant productVariant;
            /// <summary>
            /// The product's variants, filled in the constructor; the ProductVariant setter
            /// searches them by name.
            /// </summary>
            internal List<StormCMS.Controls.CMCatalogControl.ProductVariant> variants;
            private double countDiscount(double price)
            {
                // Takes the category's Discount as a percentage: a price of 200 with Discount 15
                // gives 200 * 85 / 100 = 170.
                if (priceCategory != null)
                {
                    return price * (100 - priceCategory["Discount"].AsDoubleN) / 100;
                }
                return price;
            }


            /// <summary>
            /// Počet produktů
            /// </summary>
            public double Count
            {
                get
                {
                    // A reservation item counts the sum of its reservation counts and ignores the
                    // stored count.
                    if (reservations.Count > 0)
                    {
                        double count = 0;
                        foreach (BasketReservation r in reservations.Values)
                        {
                            count += r.Count;
                        }
                        return count;
                    }
                    else
                    {
                        return count;
                    }
                }
                set
                {
                    // A negative value is clamped to 0; an unchanged value raises no event.
                    if (value < 0)
                        value = 0;
                    if (count != value)
                    {
                        double old = count;
                        // When an OnItemChange handler throws, the old count is put back and the
                        // exception is not passed on.
                        try
                        {
                            count = value;
                            basket.doItemChange(this, BasketItemEventType.ChangeItem);
                        }
                        catch (Exception)
                        {
                            count = old;
                        }
                    }
                }
            }

            private ParamList attributes = new ParamList();

            internal string itemKey = "";
            /// <summary>
            /// Jedinečný klíč v rámci košíku
            /// </summary>
            public string ItemKey
            {
                get { return itemKey; }
                set { itemKey = value; }
            }

            internal string variant = "";
            /// <summary>
            /// Popisek varianty produktu
            /// </summary>
            public string Variant
            {
                get { return variant; }
                set { variant = value; }
            }

            public string VariantText
            {
                get
                {
                    // Joins the variant name and the free text, for example "Large, gift wrap";
                    // without free text only the name is returned.
                    if (productVariant != null)
                    {
                        if (string.IsNullOrEmpty(variant))
                            return productVariant.Name;
                        return productVariant.Name + ", " + variant;
                    }
                    else
                        return variant;
                }
            }

            [JsonProperty]
            public StormCMS.Controls.CMCatalogControl.ProductVariant ProductVariant
            {
                get { return productVariant; }
                // ulozeny kosik (JSON): varianta se najde podle nazvu mezi aktualnimi variantami produktu
                private set
                {
                    // catalogVariant follows the matched variant and becomes null when no current
                    // variant has that name.
                    productVariant = value == null ? null : variants.Find(v => v.Name == value.Name);
                    catalogVariant = productVariant == null ? null : productVariant.CatalogVariant;
                }
            }

            /// <summary>
            /// -1 means the price is worked out on demand; any value above -1 is returned as is.
            /// </summary>
            internal double price = -1;
            /// <summary>
            /// The product's own tax rate when one is linked, else the default rate from settings.
            /// </summary>
            private double Dph
            {
                get
                {
                    if (Catalog != null && !Catalog["WM28_id"].IsNullOrDBNull)
                        return Catalog["WM28_id"].LinkObject["WM28_Rate"].AsDoubleN;
                    return Convert.ToDouble(StormCMSSystem.Settings[CMSSettings.SettingsType.Dph]);
                }
            }

            /// <summary>
            /// Cena za produkt(y) bez daně
            /// </summary>
            public double Price
            {
                get
                {
                    if (price > -1)
                    {
                        return price;
                    }
                    else
                    {

                        // A reservation item's net price is the sum of price times count over its
                        // reservations.
                        if (reservations.Count > 0)
                        {
                            double ret = 0;
                            foreach (BasketReservation r in reservations.Values)
                            {
                                ret += r.Price * r.Count;
                            }
                            return ret;
                        }

                        // A catalog variant that has either price set is used first. When only its
                        // gross price is set, tax is taken out: count 2 at a gross price of 121
                        // with Dph 21 gives 242 * 100 / 121 = 200, and then the category discount
                        // is applied.
                        if (catalogVariant != null)
                        {
                            if (catalogVariant["PriceWithTax"].AsDoubleN > 0 || catalogVariant["Price"].AsDoubleN > 0)
                            {
                                // When both prices are set, the net Price is used.
                                if (catalogVariant["PriceWithTax"].AsDoubleN > 0 && catalogVariant["Price"].AsDoubleN == 0)
                                {
                                    double total = count * catalogVariant["PriceWithTax"].AsDoubleN;
                                    // odstraneni dph
                                    total = total * 100 / (100 + Dph);
                                    return countDiscount(total);
                                }
                                else
                                {
                                    return countDiscount(count * catalogVariant["Price"].AsDoubleN);
                                }
                            }
                        }

                        if (productVariant != null)
                        {
                            // FinalPrice is taken as a net unit price.
                            if (productVariant.FinalPrice > 0)
                            {
                                return countDiscount(count * productVariant.FinalPrice);
                            }
                        }
                        // A product with only a gross price has tax taken out. For example, 1 *
                        // 121 / 121 * 100 gives 100.
                        if (Catalog["PriceWithTax"].AsDoubleN != 0 && Catalog["Price"].AsDoubleN == 0)
                        {
                            return countDiscount(count * Catalog["PriceWithTax"].AsDoubleN / (100 + Dph) * 100);
                        }
                        else
                        {
                            return countDiscount(count * Catalog["Price"].AsDoubleN);
                        }
                    }
                }
                set { price = value; }
            }

            /// <summary>
            /// Same sentinel as price: -1 means the gross value is worked out on demand.
            /// </summary>
            internal double priceWithTax = -1;
            /// <summary>
            /// Cena za produkt(y) s dani
            /// </summary>
            public double PriceWithTax
            {
                get
                {
                    if (priceWithTax > -1)
                    {
                        return priceWithTax;
                    }
                    else
                    {
                        if (reservations.Count > 0)
                        {
                            double ret = 0;
                            foreach (BasketReservation r in reservations.Values)
                            {
                                ret += r.PriceWithTax * r.Count;
                            }
                            return ret;
                        }
                        else
                        {

                            // The unit gross price times Count.
                            return Count * ItemPriceWithTax;
                        }
                    }
                }
                set { priceWithTax = value; }
            }

            public double ItemPriceWithTax
            {
                get
                {
                    // A stored priceWithTax is returned as the unit price as well.
                    if (priceWithTax > -1)
                    {
                        return priceWithTax;
                    }
                    else
                    {
                        if (reservations.Count > 0)
                        {
                            // This divides by Count, so a zero count divides by zero.
                            return PriceWithTax / Count;
                        }
                        else
                        {
                            if (catalogVariant != null)
                            {

                                if (catalogVariant["PriceWithTax"].AsDoubleN > 0 || catalogVariant["Price"].AsDoubleN > 0)
                                {
                                    // When the variant has only a net price, tax is added: 100 at
                                    // Dph 21 gives 121, and a 10 percent category discount gives
                                    // 108.9. In every other case the variant's gross price is
                                    // used.
                                    if (catalogVariant["PriceWithTax"].AsDoubleN == 0 && catalogVariant["Price"].AsDoubleN != 0)
                                    {
                                        return countDiscount(catalogVariant["Price"].AsDoubleN * (100 + Dph) / 100);
                                    }
                                    else
                                    {
                                        return countDiscount(catalogVariant["PriceWithTax"].AsDoubleN);
                                    }
                                }
                            }
                            if (productVariant != null)
                            {
                                // Whether FinalPrice is treated as net is decided by the product's
                                // own fields: when the product has only a net price, tax is added.
                                if (productVariant.FinalPrice > 0)
                                {
                                    if (Catalog["PriceWithTax"].AsDoubleN == 0 && Catalog["Price"].AsDoubleN != 0)
                                    {
                                        return countDiscount(productVariant.FinalPrice * (100 + Dph) / 100);
                                    }
                                    else
                                    {
                                        return countDiscount(productVariant.FinalPrice);
                                    }
                                }
                            }

                            // A product with only a net price gets tax added; in every other case
                            // its gross price is used as the unit price.
                            if (Catalog["PriceWithTax"].AsDoubleN == 0 && Catalog["Price"].AsDoubleN != 0)
                            {
                                return countDiscount(Catalog["Price"].AsDoubleN * (100 + Dph) / 100);
                            }
                            else
                            {
                                return countDiscount(Catalog["PriceWithTax"].AsDoubleN);
                            }
                        }
                    }
                }
            }

            public ParamList Attributes
            {
                get { return attributes; }
            }

            /// <summary>
            /// Keyed by the id of the reserved object, so one object appears at most once per item.
            /// </summary>
            internal Dictionary<int, BasketReservation> reservations = new Dictionary<int, BasketReservation>();
            /// <summary>
            /// Rezervace k ubytování
            /// </summary>
            public Dictionary<int, BasketReservation> Reservations
            {
                get { return reservations; }
            }

            /// <summary>
            /// Stores the given values and then looks for the matching entry among the product's
            /// variants.
            /// </summary>
            public BasketItem(DynamicObjects.DObject catalog, double count, DynamicObjects.DObject priceCat, DynamicObjects.DObject catalogVariant, string variant, CatalogBasket _basket)
            {
                attributes.IgnoreCase = false;
                this.basket = _basket;
                this.Catalog = catalog;

                this.count = count;
                this.catalogVariant = catalogVariant;
                if (variant != null) this.variant = variant;
                priceCategory = priceCat;
                variants = CMCatalogControl.GetProductVariants(catalog);
                // A variant matches when its catalog variant has the same key, or when its name
                // equals the given variant text; the first match wins.
                foreach (var v in variants)
                {
                    if (v.CatalogVariant != null && catalogVariant != null && (int)v.CatalogVariant.PrimaryKey == (int)catalogVariant.PrimaryKey)
                    {
                        this.productVariant = v;
                        break;
                    }
                    else if (!string.IsNullOrEmpty(variant))
                    {
                        if (v.Name == variant)
                        {
                            this.productVariant = v;
                            // The variant text is cleared because the name now comes from
                            // productVariant through VariantText.
                            this.variant = "";
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Each generator gets a seed of its own, so the keys of one product differ. AddProduct
            /// retries until the key is unused.
            /// </summary>
            internal static string GetItemKey(int id)
            {
                Random r = new Random(Guid.NewGuid().GetHashCode());
                // Gives keys such as "42_123456", with a random part from 0 to 999998.
                return id.ToString() + "_" + r.Next(999999);
            }
        }

        /// <summary>
        /// Rezervace k ubytování v hotelu
        /// </summary>
        public class BasketReservation
        {
            private DynamicObjects.DObject definition;
            public DynamicObjects.DObject Definition
            {
                get { return definition; }
            }
            /// <summary>
            /// Net price for one unit of the reservation, fixed when the public constructor runs.
            /// </summary>
            private double price;
            /// <summary>
            /// Cena rezervace
            /// </summary>
            public double Price
            {
                get { return price; }
                set { price = value; }
            }

            /// <summary>
            /// Stored under the name Dph so that a restored reservation keeps its tax rate.
            /// </summary>
            [JsonProperty("Dph")]
            private double dph;
            /// <summary>
            /// Cena rezervace s DPH
            /// </summary>
            public double PriceWithTax
            {
                // For example, price 1000 with dph 21 gives 1210.
                get { return price * (100 + dph) / 100; }
            }


            private bool standing;
            /// <summary>
            /// Ubytovani na stani
            /// </summary>
            public bool Standing
            {
                get { return standing; }
                set { standing = value; }
            }

            /// <summary>
            /// Starts at 1, which AddReservation relies on when it adds the rest of a standing
            /// count.
            /// </summary>
            private int count = 1;
            public int Count
            {
                get { return count; }
                set { count = value; }
            }

            // ulozeny kosik (JSON): rezervace se obnovi s ulozenou cenou a sazbou DPH
            [JsonConstructor]
            private BasketReservation(DObject definition)
            {
                this.definition = definition;
            }

            /// <summary>
            /// Works out the price in steps, each starting from the result of the previous one: the
            /// product price, a per-product rule for the topmost parent, a client-specific
            /// percentage, a price-category change, and finally a floor at 0. For example, a rule
            /// price of 800 with DiscountInPlace 90 gives 720, a Discount of 50 gives 360, and a 10
            /// percent category discount gives 324.
            /// </summary>
            public BasketReservation(DObject definition, DObject catalog, int priceCategory, bool standing, bool inplace)
            {
                this.definition = definition;
                this.standing = standing;

                // sazba produktu, jinak sazba z nastaveni (jako BasketItem)
                dph = Convert.ToDouble(StormCMSSystem.Settings[CMSSettings.SettingsType.Dph]);
                if (!catalog["WM28_id"].IsNullOrDBNull)
                {
                    dph = catalog["WM28_id"].LinkObject["WM28_Rate"].AsDoubleN;
                }
                // A product without a net price has its gross price taken out of tax.
                if (catalog["Price"].AsDoubleN == 0)
                {
                    price = catalog["PriceWithTax"].AsDoubleN / (100 + dph) * 100;
                }
                else
                {
                    price = catalog["Price"].AsDoubleN;
                }

                DObject def = definition;
                // Follows the parent links up to the topmost object, because the per-product rules
                // are looked up for that object.
                while (def["WM17_WM17_id"].LinkObject != null)
                {
                    def = def["WM17_WM17_id"].LinkObject;
                }
                // cena objektu podle nastaveni
                ISelect restriction = catalog.Binder["WM25_CatalogRezervations"].Where("WM25_WM05_id={0} AND WM25_WM17_id={1}", catalog.PrimaryKey, def.PrimaryKey);
                // When no rule exists for this product and root, the product price stays and no
                // client-specific percentage is applied.
                if (restriction.Objects.Count > 0)
                {
                    DObject restr = restriction.Objects[0];
                    // A rule price replaces the product price only for reservations that are not
                    // standing. The in-place value is a percentage of the price, so 90 keeps 90
                    // percent.
                    if (!restr["Price"].IsNullOrDBNull && !standing)
                    {
                        price = restr["Price"].AsDoubleN;
                        if (inplace)
                            price = price * restr["DiscountInPlace"].AsDoubleN / 100;
                    }
                    // Standing reservations use the standing price and the standing in-place
                    // percentage instead.
                    if (!restr["StandingPrice"].IsNullOrDBNull & standing)
                    {
                        price = restr["StandingPrice"].AsDoubleN;
                        if (inplace)
                            price = price * restr["StandingDiscountInPlace"].AsDoubleN / 100;
                    }
                    // cena ubytovani pro konkretniho klienta
                    def = definition;
                    // Starts at the reserved object itself and goes up through its parents. At
                    // each level, a record tied to this rule is preferred over a general one, and
                    // the first record found is applied once as a percentage of the price.
                    while (def != null)
                    {
                        restriction = catalog.Binder["WM35_RezervationPrice"].Where("WM35_WM17_id={0} AND WM35_WM25_id={1}", def.PrimaryKey, restr.PrimaryKey);
                        if (restriction.Objects.Count > 0)
                        {
                            price = price * restriction.Objects[0]["Discount"].AsDoubleN / 100;
                            break;
                        }
                        else
                        {
                            restriction = catalog.Binder["WM35_RezervationPrice"].Where("WM35_WM17_id={0} AND WM35_WM25_id IS NULL", def.PrimaryKey);
                            if (restriction.Objects.Count > 0)
                            {
                                price = price * restriction.Objects[0]["Discount"].AsDoubleN / 100;
                                break;
                            }
                        }
                        def = def["WM17_WM17_id"].LinkObject;
                    }

                }
                // cena podle nastaveni cenove kategorie
                if (priceCategory > -1)
                {
                    // Runs for every id above -1, including 0. A price-category record for this
                    // product either sets a fixed price or takes off its own discount, or else the
                    // discount of its linked category.
                    restriction = StormSystem.Binder["WM19_CatalogPrice"].Where("WM19_WM18_id={0} AND WM19_WM05_id={1}", priceCategory, catalog.PrimaryKey);
                    DObject pr = null;
                    if (restriction.Objects.Count > 0) pr = restriction.Objects[0];
                    if (pr != null)
                    {
                        if (pr["Price"].IsNullOrDBNull)
                        {
                            if (pr["Discount"].IsNullOrDBNull)
                            {
                                price = price * (1 - pr["WM18_id"].LinkObject["Discount"].AsDoubleN / 100);
                            }
                            else
                            {
                                price = price * (1 - pr["Discount"].AsDoubleN / 100);
                            }
                        }
                        else
                        {
                            price = pr["Price"].AsDoubleN;
                        }
                    }
                    else
                    {
                        // When the product has no record for this category, the general discount
                        // of the category object is used, if that object exists.
                        pr = StormSystem.Binder.GetObject("WM18_PriceCategory", priceCategory);
                        if (pr != null)
                        {
                            price = price * (1 - pr["Discount"].AsDoubleN / 100);
                        }
                    }

                }
                // Discounts above 100 percent could make the price negative, so it is floored at
                // 0.
                if (price < 0)
                    price = 0;
            }
        }
    }
}
