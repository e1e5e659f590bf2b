/*
 * Renders a reservation map for one catalog: seat definitions drawn as nested, absolutely
 * positioned divs, plus counts of standing places. createControl first folds the basket into the
 * reservations dictionary, then builds the main template, fills the price list, and calls
 * createReservation once per reservation definition. createReservation reads standing counts
 * through GetStandingPlaces, renders the item template, and starts createSubReservation.
 * createSubReservation walks the WM17_Rezervation slave tree recursively and marks each seat as
 * reserved, payed or selected. The dictionary must be filled before any rendering, because both
 * GetStandingPlaces and createSubReservation read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Data;
using DynamicObjects;
using EvnoTia;
using StormCMS;
using StormCMS.Core;

namespace StormCMS.Controls
{
    public class CMReservationControl : ModuleControl
    {
        /// <summary>
        /// Catalog id used in every query and in the basket keys; -1 until set.
        /// </summary>
        private int catalogId = -1;
        public int CatalogId {
            get { return catalogId; }
            set { catalogId = value; }
        }

        /// <summary>
        /// Basket counts keyed by "s{catalog}_{definition}" for standing places and
        /// "{catalog}_{definition}" for seats; for example, catalog 5 and definition 12 give
        /// "s5_12" and "5_12".
        /// </summary>
        private Dictionary<string, int> reservations = new Dictionary<string,int>();

        private string variant = "";
        public string Variant
        {
            get { return variant; }
            set { variant = value; }
        }

        private int orderProductId = -1;
        public int OrderProductId
        {
            get { return orderProductId; }
            set { orderProductId = value; }
        }

        /// <summary>
        /// Suffix that marks a standing variant; it is combined with Variant to match WM08_Variant
        /// in GetStandingPlaces.
        /// </summary>
        private string variantStanding = "ke stání";
        public string VariantStanding
        {
            get { return variantStanding; }
            set { variantStanding = value; }
        }

        /// <summary>
        /// OrderState value that makes an occupied seat render with the "payed" class.
        /// </summary>
        private int orderStatePayed = 40;
        public int OrderStatePayed
        {
            get { return orderStatePayed; }
            set { orderStatePayed = value; }
        }

        /// <summary>
        /// Assigned only when the template yields an HtmlSelect with id dropDownPrices.
        /// </summary>
        private HtmlSelect dlPrices;


        // U,cím pomocí id obsazená a zarezervovaná mista
        public void GetStandingPlaces(DObject catRes, out int mistCelkem, out int mistObjednanych, out int mistRezervovanych)
        {
            // All three outputs start at zero, so a null catRes or a row without a WM17 link
            // returns 0, 0, 0.
            mistCelkem = 0;
            mistObjednanych = 0;
            mistRezervovanych = 0;
            if (catRes != null)
            {
                DObject wm17 = catRes["WM17_id"].LinkObject;
                if (wm17 != null)
                {
                    // The total comes from the catalog reservation row's Standings column, not
                    // from the definition.
                    mistCelkem = catRes["Standings"].AsInt32N;
                    // The key is built from this control's catalogId, so basket entries count here
                    // only when their catalog equals CatalogId.
                    if (reservations.ContainsKey(string.Format("s{0}_{1}", catalogId, wm17.PrimaryKey)))
                    {
                        mistObjednanych = reservations[string.Format("s{0}_{1}", catalogId, wm17.PrimaryKey)];
                    }

                    string catVariant = variant;
                    // An empty Variant gives VariantStanding alone, and Variant "X" gives "X "
                    // followed by VariantStanding; the result is wrapped in % so any WM08_Variant
                    // containing it matches.
                    catVariant = string.IsNullOrEmpty(catVariant) ? variantStanding : string.Format("{0} {1}", variant, variantStanding);

                    // The placeholders follow argument order: {0} catalogId, {1} the LIKE pattern,
                    // {2} the definition key; only order products with an active WM27 reservation
                    // for this definition are counted.
                    ISelect selectExistingReservations = wm17.Binder["WM08_OrderProduct"].Where("wm08_id in (select wm27_wm08_id from WM27_OrderProductRezervation where wm27_activity=1 and wm27_wm17_id={2}) and WM08_WM05_id = {0} AND WM08_Variant LIKE {1}",
                        catalogId, "%" + catVariant + "%", wm17.PrimaryKey);

                    foreach (DObject order in selectExistingReservations.Objects)
                    {
                        // Sums Amount, so one order line for 3 places adds 3, not 1.
                        mistRezervovanych += order["Amount"].AsInt32N;                        
                    }
                }
            }
        }

        private void createReservation(DObject obj,DObject catRes, Control parent)
        {
            int mistCelkem = 0;
            int mistObjednanych = 0;
            int mistRezervovanych = 0; 

            // catRes is null on the fallback path from createControl, which gives zero counts.
            GetStandingPlaces(catRes, out mistCelkem, out mistObjednanych, out mistRezervovanych);

            string itemsKey = "rezervationSubItems";
            // The three counts are exposed to the item template as StandingOrdered,
            // StandingRezerved and StandingAll.
            Control control = createTemplateControl(getTemplateContent(ItemTemplate, defaultItemTemplate, itemTemplateFile),
                obj, ref itemsKey, new string[] { "StandingOrdered", "StandingRezerved", "StandingAll" }, new object[] { mistObjednanych, mistRezervovanych, mistCelkem });

            parent.Controls.Add(control);

            // Without the items container in the template, no seat divs are rendered.
            Control subcontrol = StormCMSSystem.FindControlFullRecursive(control, itemsKey);
            if (subcontrol != null)
            {
                // The recursion starts at level 0 with the definition object itself.
                createSubReservation(obj, subcontrol, 0);
            }
        }

        private void createSubReservation(DObject obj, Control parent, int level)
        {
            bool obsazeno = false;
            bool payed = false;
            // A seat counts as occupied when any order product in this catalog has an active WM27
            // reservation for it.
            ISelect selectObsazeno = obj.Binder["WM08_OrderProduct"].Join("WM27_OrderProductRezervation","WM27_WM08_id=WM08_id AND WM27_activity=1", false).Where("WM08_WM05_id = {0} AND WM27_WM17_id={1}",catalogId, obj.PrimaryKey);
            if (!string.IsNullOrEmpty(variant))
            {
                // Here Variant must match exactly, unlike the LIKE match used for standing places.
                selectObsazeno = selectObsazeno.Where("WM08_Variant={0}", variant);                
            }
            obsazeno = selectObsazeno.Objects.Count > 0;
            // Only the first matching row decides payed, through the state of its linked WM07
            // order.
            if (obsazeno && selectObsazeno.Objects[0]["WM07_id"].LinkObject["OrderState"].AsInt32N == orderStatePayed)
            {
                payed = true;
            }

            bool isOwnRezervation = false;
            // Own reservation means the first matching row is OrderProductId, which keeps that
            // seat clickable.
            if (obsazeno && (int)selectObsazeno.Objects[0].PrimaryKey == orderProductId)
            {
                isOwnRezervation = true;
            }

            HtmlGenericControl rezervationDiv = new HtmlGenericControl("DIV");
            rezervationDiv.ID = obj.ToString("reservation_{id}");
            string csClass = "rezervace-objekt rezervace-level-" + level;
            if (obsazeno)
            {
                csClass += " reserved";
            }
            if (payed)
            {
                csClass += " payed";
            }
            // Selected uses the seat key without the "s" prefix, filled from non-standing basket
            // entries.
            if (reservations.ContainsKey(string.Format("{0}_{1}", catalogId, obj.PrimaryKey)))
            {
                csClass += " selected";
            }
            rezervationDiv.Attributes.Add("class", csClass);

            // The level 0 div is relative so that nested absolute divs place Left and Top against
            // it.
            if (level > 0)
            {
                rezervationDiv.Style["position"] = "absolute";
            }
            else
            {
                rezervationDiv.Style["position"] = "relative";
            }
            // Left, Top, Width and Height are read as integers and emitted as pixels.
            rezervationDiv.Style["left"] = string.Format("{0}px", obj["Left"].AsInt32N.ToString());
            rezervationDiv.Style["top"] = string.Format("{0}px", obj["Top"].AsInt32N.ToString());
            rezervationDiv.Style["width"] = string.Format("{0}px", obj["Width"].AsInt32N.ToString());
            rezervationDiv.Style["height"] = string.Format("{0}px", obj["Height"].AsInt32N.ToString());
            if (!obj["Background"].IsNullOrDBNull)
            {
                rezervationDiv.Style["background-image"] = string.Format("url({0})",obj["Background"].AsStringN);
            }
            parent.Controls.Add(rezervationDiv);

            string editUrl = "#";
            // Editors get a secure admin detail link; everyone else gets "#".
            if ( StormCMSSystem.HasEditorRights(obj, obj.Name, ""))
            {
                editUrl = StormCMSSystem.GetSecureReqest(@"/admin/Detail.aspx?cm_action=detail&objectname=WM17_Rezervation&id=" + obj.PrimaryKey);                
            }

            // Level 0 gets no inner HTML; child seats taken by someone else show a plain span, and
            // free or own seats get a link sized to the div.
            if (level > 0)
            {                
                if (obsazeno && !isOwnRezervation)
                {
                    rezervationDiv.InnerHtml = obj.ToString("<span>{Title}</span>");
                }
                else
                {
                    rezervationDiv.InnerHtml = obj.ToString("<a href='" + editUrl +@"' style='display:block;width:{Width}px;height:{Height}px;'><span>{Title}</span></a>");
                }
            }



            // Each slave becomes a child div of this one, one level deeper.
            foreach (DObject sobj in obj.Slaves["WM17_Rezervation", ""])
            {
                createSubReservation(sobj, rezervationDiv, level+1);                
            }

        }


        protected override string getDefaultTemplate(DynamicObjects.DObject obj)
        {
            return "";
        }

        protected override void createControl()
        {
            ISelect selectObsazeno;
            DObject dobjCatalog = Binder.GetObject("WM05_Catalog", catalogId);
            // Aggregates every basket item of this module before anything is rendered.
            foreach (CatalogBasket.BasketItem bi in StormCMSSystem.GetBasket(moduleKey).Items.Values)
            {
                foreach (CatalogBasket.BasketReservation br in bi.Reservations.Values)
                {
                    // Standing counts are summed across basket items and are taken whatever their
                    // variant.
                    if (br.Standing)
                    {
                        string key = string.Format("s{0}_{1}", bi.Catalog.PrimaryKey, br.Definition.PrimaryKey);
                        if (reservations.ContainsKey(key))
                        {
                            reservations[key] = reservations[key] + br.Count;
                        }
                        else
                        {
                            reservations.Add(key, br.Count);                            
                        }
                    }
                    else
                    {
                        // Seats pass only when no variant is set or the basket item's variant
                        // equals Variant.
                        if (variant == "" || variant == bi.Variant)
                        {
                            // The same seat key can come twice, for example from two basket
                            // items when no variant filter is set; the last count is kept.
                            reservations[string.Format("{0}_{1}",bi.Catalog.PrimaryKey, br.Definition.PrimaryKey)] = br.Count;
                        }
                    }
                }                
            }

            string itemsKey = "rezervationItems";
            // The PricesList and ItemTabs placeholders become server-side markup, so the lookups
            // below can find dropDownPrices and itemTabs by id.
            Control control = createMainTemplateControl(dobjCatalog, ref itemsKey, new string[] { "PricesList", "ItemTabs" }, new object[] { "<select id=\"dropDownPrices\" runat=\"server\"></select>", "<div id=\"itemTabs\" runat=\"server\"></div>" });
            this.Controls.Add(control);

            Control subcontrol = StormCMSSystem.FindControlFullRecursive(control, itemsKey);
            // Without an items container, an error literal is added and rendering stops.
            if (subcontrol == null)
            {
                this.Controls.Add(new LiteralControl("Nenalezeno {Items} v šabloně"));                
                return;
            }

            itemsKey = "";
            Control priceControl = StormCMSSystem.FindControlFullRecursive(control, "dropDownPrices");
            if (priceControl != null && priceControl is System.Web.UI.HtmlControls.HtmlSelect)
            {
                this.dlPrices = (System.Web.UI.HtmlControls.HtmlSelect)priceControl;

                // Categories flagged WM18_UseAllways come first, then this catalog's active
                // categories; FindByValue skips ids already listed, so a category in both lists
                // appears once, in its first position.
                selectObsazeno = Binder["WM18_PriceCategory"].Where("WM18_UseAllways=1");

                foreach (DObject obj in selectObsazeno.Objects)
                {
                    dlPrices.Items.Add(new ListItem(obj["Name"].AsStringN, obj.PrimaryKey.ToString()));
                }


                selectObsazeno = Binder["WM18_PriceCategory"].Join("WM19_CatalogPrice", "WM19_WM18_id=WM18_id", false).Where("WM19_Activity=1 AND WM19_WM05_id={0}", catalogId);

                foreach (DObject obj in selectObsazeno.Objects)
                {
                    if (dlPrices.Items.FindByValue(obj.PrimaryKey.ToString()) == null)
                    {
                        dlPrices.Items.Add(new ListItem(obj["Name"].AsStringN, obj.PrimaryKey.ToString()));
                    }
                }
                // An empty list hides the select and also its parent when that parent is an
                // HtmlControl.
                if (dlPrices.Items.Count == 0)
                {
                    dlPrices.Style.Add("display", "none");
                    if (dlPrices.Parent is HtmlControl)
                    {
                        ((HtmlControl)dlPrices.Parent).Style.Add("display", "none");
                    }
                }
            }


            // This check runs after the template and price list are added, so the error literal
            // follows them.
            if (dobjCatalog == null)
            {
                this.Controls.Add(new LiteralControl("Nenalezen objekt katalogu"));
                return;
            }

            // Each WM25 row with a definition gives one tab and one reservation block; with no
            // such rows, the catalog's own WM17 link is used instead.
            selectObsazeno = Binder["WM25_CatalogRezervations"].Where("WM25_WM17_id IS NOT NULL AND WM25_WM05_id={0}",catalogId);
            if (selectObsazeno.Objects.Count > 0)
            {
                Control itemTabs = StormCMSSystem.FindControlFullRecursive(control, "itemTabs");

                foreach (DObject catres in selectObsazeno.Objects)
                {
                    if (itemTabs != null)
                    {
                        // The tab id rezervationTab_{id} and the seat div id reservation_{id} come
                        // from the same definition id.
                        itemTabs.Controls.Add(new LiteralControl(catres["WM17_id"].LinkObject.ToString("<div class=\"rezervation-tab\"><a href=\"#\" id=\"rezervationTab_{id}\"><span>{Title}</span></a></div>")));
                    }
                    createReservation(catres["WM17_id"].LinkObject, catres, subcontrol);
                }
            }
            else
            {
                DObject dobjControl = dobjCatalog["WM17_id"].LinkObject;
                if (dobjControl == null)
                {
                    this.Controls.Add(new LiteralControl("Objekt katalogu nemá definici rezervace"));                    
                    return;
                }
                // Called with a null catRes, so its standing counts are zero.
                createReservation(dobjControl, null, subcontrol);
            }
        }
    }
}
