using System;

namespace StormCMS
{
    /// <summary>Change of a basket item that raises CatalogBasket.OnItemChange.</summary>
    public enum BasketItemEventType { Deserialize, AddItem, RemoveItem, AddRezervation, ChangeItem }

    /// <summary>
    /// Signature for handlers of basket item changes; the args carry the item, the kind of change
    /// and the basket.
    /// </summary>
    public delegate void BasketItemEventHandler(object sender, BasketItemEventArgs e);

    /// <summary>
    /// argumenty pro BasketItem event
    /// </summary>
    public class BasketItemEventArgs : System.EventArgs
    {
        CatalogBasket.BasketItem item;
        BasketItemEventType type;
        CatalogBasket basket;

        public BasketItemEventArgs(CatalogBasket.BasketItem item, BasketItemEventType type, CatalogBasket basket)
        {
            this.item = item;
            this.type = type;
            this.basket = basket;
        }

        /// <summary>
        /// Košík
        /// </summary>
        public CatalogBasket Basket
        {
            get { return basket; }
        }

        /// <summary>
        /// Typ zachycené události
        /// </summary>
        public BasketItemEventType Type
        {
            get { return type; }
        }

        /// <summary>
        /// Položka košíku
        /// </summary>
        public CatalogBasket.BasketItem Item
        {
            get { return item; }
        }
    }
}
