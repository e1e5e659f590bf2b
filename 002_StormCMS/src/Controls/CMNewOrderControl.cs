/*
 * A multi-page checkout control. It reads the module's basket and keeps a draft order object in
 * the session under "newOrder_" plus the module key. On each build it may prefill the draft from
 * the logged-in user's contact or last order, and load delivery and payment options from an XML
 * definition file. It works out the delivery price and renders the page template with item rows
 * and radio buttons. Postbacks move between pages or save the order: order lines, reservations and
 * stock changes are written in one transaction, then the basket is cleared and mails are sent.
 * RaisePostBackEvent depends on createControl having already set the order and basket fields.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using DynamicObjects;
using EvnoTia;
using System.IO;
using System.Xml.Linq;

#endregion

namespace StormCMS.Controls
{
    /// <summary>Where a logged-in user's order form is filled from: the contact or the last order.</summary>
    public enum PrevLoadedFilds { Contact, Order }

    public class CMNewOrderControl : ModuleControl, IPostBackEventHandler
    {
        /// <summary>
        /// Used only when the basket is empty, together with the BlankTemplate and the built-in
        /// BasketBlank.html resource, to render the empty-basket view.
        /// </summary>
        string blankTemplateFile = "";

        /// <summary>
        /// An empty address turns off the admin mail after a save. The client mail is controlled
        /// separately by sendClientMail.
        /// </summary>
        string adminMailAddress = "";
        string senderMailAddress = "";
        bool sendClientMail = true;

        /// <summary>
        /// The file and inline template are both passed to getTemplateContent. The constructor
        /// fills the inline template with the OrderAdminMail.html resource.
        /// </summary>
        string adminMailTemplateFile = "";
        string adminMailTemplate = "";

        string clientMailTemplateFile = "";
        string clientMailTemplate = "";

        /// <summary>
        /// Passed through order.ToString before sending, so it can use the order's fields the same
        /// way the mail body does. The constructor sets it from the SMTPDefaultSubject setting.
        /// </summary>
        string adminMailSubject;
        bool adminMailIsHtml = false;

        string clientMailSubject;
        bool clientMailIsHtml;
        /// <summary>
        /// A semicolon-separated list of attachments for the client mail. A path that does not
        /// exist as written is mapped with Server.MapPath before sending.
        /// </summary>
        string clientMailAddFiles = "";

        private ITemplate blankTemplate;

        private string defaultBlankTemplate;

        /// <summary>
        /// The default of -1 turns this off. Otherwise, after a save whose order "Payment" value
        /// equals this number, WebPay.PayOrder is called.
        /// </summary>
        private int muzoPaymentType = -1;

        /// <summary>
        /// Rendered once per saved order line wherever a mail template contains {Items}. It goes
        /// through NVelocity when it holds the "!NVELOCITY" marker.
        /// </summary>
        string mailItemTemplate = "";

        /// <summary>
        /// Shown after a successful save. When set to empty, the user is redirected directly
        /// instead of being shown a message.
        /// </summary>
        string clientMessage = "Vaše objednávka byla odeslána.";
        /// <summary>
        /// Returned by checkOrder when a non-standing reservation in the basket is already held by
        /// an active reservation row.
        /// </summary>
        string rezervationErrorMessage = "Bohužel Vámi vybraná místa již nelze rezervovat. Prosíme upravte objednávku.";

        /// <summary>
        /// When true, saving subtracts each basket count from the stock Amount of the variant or
        /// catalog item, never going below zero.
        /// </summary>
        bool removeProducts = true;

        PrevLoadedFilds loadUserFieldsType = PrevLoadedFilds.Contact;
        /// <summary>
        /// A semicolon-separated field list. A plain entry such as "Name" uses the same field name
        /// on both sides. An entry "A=B" pairs order field A with source field B. It is read in one
        /// direction when prefilling the order and in the other when saving back to the contact.
        /// </summary>
        string loadUserFields = "Name;Email;Phone;Address;City;PSC;";

        /// <summary>
        /// Prefix, suffix and length are handed to Serie.GetNextSerieNumber, and only when the
        /// order has no Number yet.
        /// </summary>
        string orderNumberPrefix = "";
        string orderNumberSuffix = "";
        int orderNumberLength = 6;

        /// <summary>
        /// The draft order, shared with the session so that values entered persist across pages and
        /// postbacks. It stays null when the basket is empty, and RaisePostBackEvent then
        /// redirects.
        /// </summary>
        DynamicObjects.DObject order = null;
        CatalogBasket basket = null;

        /// <summary>
        /// An application-relative path mapped with Server.MapPath. If it is empty or the file is
        /// missing, the payments and deliveries stay null and no choice boxes or price labels are
        /// built.
        /// </summary>
        string orderDefinitionFile = "";

        /// <summary>
        /// Registered with Anthem for client-side evaluation, once the delivery and payment radio
        /// buttons exist.
        /// </summary>
        string changeClientCallback = "";

        /// <summary>
        /// Created only when the template contains the priceBox or totalPriceBox placeholder.
        /// updatePayments writes the delivery price and the grand total into them.
        /// </summary>
        Anthem.Label priceLabel = null;
        Anthem.Label totalPriceLabel = null;

        /// <summary>
        /// Resolved from the order's "Payment" field in createControl. updatePayments and the
        /// radio-button handlers then correct it.
        /// </summary>
        PaymentDefinition selectedPayment = null;
        public PaymentDefinition SelectedPayment
        {
            get { return selectedPayment; }
        }

        DeliveryDefinition selectedDelivery = null;
        public DeliveryDefinition SelectedDelivery
        {
            get { return selectedDelivery; }
        }

        /// <summary>
        /// Keyed by definition Id and filled by importDefinitions on every build. Both dictionaries
        /// stay null while there is no definition file.
        /// </summary>
        public Dictionary<string, DeliveryDefinition> deliveries = null;

        public Dictionary<string, PaymentDefinition> payments = null;

        public string ChangeClientCallback
        {
            get { return changeClientCallback; }
            set { changeClientCallback = value; }
        } 

        /// <summary>
        /// Handlers receive the current selection ids and may replace them, supply their own price,
        /// or turn off the built-in selection rules through DefaultCheck.
        /// </summary>
        public delegate void OnCheckDefinitionHandler(object sender, CheckDefinitionEventArgs e);

        /// <summary>
        /// These events are static, so a subscribed handler is raised for every instance of this
        /// control, not just one.
        /// </summary>
        public static event EventHandler OnDefinitionLoaded;

        public static event OnCheckDefinitionHandler OnCheckDefinition;

        /// <summary>
        /// Raised at the end of updatePayments with the draft order. A handler may change
        /// "DeliveryPrice", and the changed value is what the labels show.
        /// </summary>
        public static event DObjectEvent OnPaymentChange;

        /// <summary>
        /// Null until createControl has run.
        /// </summary>
        public CatalogBasket Basket
        {
            get { return basket; }
        }

        public string OrderDefinitionFile
        {
            get { return orderDefinitionFile; }
            set { orderDefinitionFile = value; }
        }

        public int OrderNumberLength
        {
            get { return orderNumberLength; }
            set { orderNumberLength = value; }
        }

        public string OrderNumberSuffix
        {
            get { return orderNumberSuffix; }
            set { orderNumberSuffix = value; }
        }

        public string OrderNumberPrefix
        {
            get { return orderNumberPrefix; }
            set { orderNumberPrefix = value; }
        }

        public string LoadUserFields
        {
            get { return loadUserFields; }
            set { loadUserFields = value; }
        }

        public PrevLoadedFilds LoadUserFieldsType
        {
            get { return loadUserFieldsType; }
            set { loadUserFieldsType = value; }
        }

        public string RezervationErrorMessage
        {
            get { return rezervationErrorMessage; }
            set { rezervationErrorMessage = value; }
        }
                
        public string ClientMessage
        {
            get { return clientMessage; }
            set { clientMessage = value; }
        }

        public int MuzoPaymentType
        {
            get { return muzoPaymentType; }
            set { muzoPaymentType = value; }
        }

        public bool RemoveProducts
        {
            get { return removeProducts; }
            set { removeProducts = value; }
        }

        public bool AdminMailIsHtml
        {
            get { return adminMailIsHtml; }
            set { adminMailIsHtml = value; }
        }

        public string ClientMailAddFiles
        {
            get { return clientMailAddFiles; }
            set { clientMailAddFiles = value; }
        }

        public bool ClientMailIsHtml
        {
            get { return clientMailIsHtml; }
            set { clientMailIsHtml = value; }
        }

        [TemplateContainer(typeof(TextTemplateContainer))]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate BlankTemplate
        {
            get { return blankTemplate; }
            set { blankTemplate = value; }
        }

        public string BlankTemplateFile
        {
            get { return blankTemplateFile; }
            set { blankTemplateFile = value; }
        }

        public string AdminMailAddress
        {
            get { return adminMailAddress; }
            set { adminMailAddress = value; }
        }

        public string SenderMailAddress
        {
            get { return senderMailAddress; }
            set { senderMailAddress = value; }
        }

        public bool SendClientMail
        {
            get { return sendClientMail; }
            set { sendClientMail = value; }
        }

        public string AdminMailTemplateFile
        {
            get { return adminMailTemplateFile; }
            set { adminMailTemplateFile = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public string AdminMailTemplate
        {
            get { return adminMailTemplate; }
            set { adminMailTemplate = value; }
        }

        public string ClientMailTemplateFile
        {
            get { return clientMailTemplateFile; }
            set { clientMailTemplateFile = value; }
        }

        public string ClientMailTemplate
        {
            get { return clientMailTemplate; }
            set { clientMailTemplate = value; }
        }

        public string AdminMailSubject
        {
            get { return adminMailSubject; }
            set { adminMailSubject = value; }
        }

        public string ClientMailSubject
        {
            get { return clientMailSubject; }
            set { clientMailSubject = value; }
        }

        /// <summary>
        /// Raised only after the save transaction has been committed, with the saved order as its
        /// argument.
        /// </summary>
        public static event DObjectEvent OnOrderAfterSave;

        /// <summary>
        /// Field initializers have already run, so these checks see the empty defaults and load the
        /// resource templates. Values set later through the properties replace them.
        /// </summary>
        public CMNewOrderControl() : base()
        {
            defaultItemTemplate = getDefaultResourceTemplate("OrderItem.html");
            defaultBlankTemplate = getDefaultResourceTemplate("BasketBlank.html");

            // nastavení defaultních šablon    
            if (adminMailTemplate == "")
            {
                adminMailTemplate = getDefaultResourceTemplate("OrderAdminMail.html");
            }

            if (clientMailTemplate == "")
            {
                clientMailTemplate = getDefaultResourceTemplate("OrderClientMail.html");
            }

            if (mailItemTemplate == "")
            {
                mailItemTemplate = getDefaultResourceTemplate("OrderMailItem.html");
            }

            adminMailSubject = StormCMSSystem.Settings[CMSSettings.SettingsType.SMTPDefaultSubject];
            clientMailSubject = StormCMSSystem.Settings[CMSSettings.SettingsType.SMTPDefaultSubject];
        }

        protected override string getDefaultTemplate(DObject obj)
        {
            // Each form page has its own resource: page 0 uses NewOrderPage0.html, page 1 uses
            // NewOrderPage1.html, and so on.
            return getDefaultResourceTemplate("NewOrderPage" + CurrentPage + ".html");
        }

        /// <summary>
        /// Writes only into fields that are still null or DBNull, so values the user has already
        /// entered in the session draft survive the prefill that runs on every build.
        /// </summary>
        void loadField(DObject order, string name, object value)
        {
            if (order[name].IsNullOrDBNull)
            {
                order[name].Value = value;
            }
        }

        /// <summary>
        /// Fills only contact fields whose string value is empty, so existing contact data is never
        /// overwritten by the order.
        /// </summary>
        void saveField(DObject contact, string name, object value)
        {
            if (contact[name].AsStringN == "")
            {
                contact[name].Value = value;
            }
        }

        /// <summary>
        /// Read from the "newOrderPage" request value, with 0 when it is missing. A non-numeric
        /// value makes Convert.ToInt32 throw a FormatException.
        /// </summary>
        public int CurrentPage
        {
            get
            {
                if (Page.Request["newOrderPage"] != null)
                {
                    return Convert.ToInt32(Page.Request["newOrderPage"]);
                }
                else
                {
                    return 0;
                }
            }
        }

        protected override void createControl()
		{
			// initialize collection
			Controls.Clear();           
            Control tag = null;
            string tagName = "newOrderItems";

            // The basket is fetched per module key, so several order modules keep separate baskets
            // and separate session drafts.
            basket = StormCMSSystem.GetBasket(moduleKey);

			// With an empty basket only the blank template is rendered, and the method returns
			// before the order field is assigned.
			if (basket.Count == 0)
			{
                tag = createTemplateControl(getTemplateContent(blankTemplate, defaultBlankTemplate, blankTemplateFile), null, ref tagName,
                    new string[] { "Count", "Total", "TotalWithTax" }, new object[] { basket.Count, basket.Price, basket.PriceWithTax });
                Controls.Add(tag);
				return;
            }

            // The draft is reused across requests, so form pages edit the same object until a save
            // clears this session key.
            if (Page.Session["newOrder_" + moduleKey] != null)
            {
                order = (DObject)Page.Session["newOrder_" + moduleKey];
            }
            else
            {
                order = Binder.NewObject("WM07_Order");
                Page.Session["newOrder_" + moduleKey] = order;
            }

            // The order is linked to the first contact owned by the logged-in user on every build,
            // and then filled from that contact or from its latest order.
            if (StormCMSSystem.LoggedUser != null)
            {
                ISelect contactSel = Binder["WM16_Contact"].Where("WM16_SD21_id={0}", StormCMSSystem.LoggedUser.PrimaryKey);
                if (contactSel.Objects.Count > 0)
                {
                    DObject contact = contactSel.Objects[0];
                    order["WM16_id"].Value = contact.PrimaryKey;
                    switch (loadUserFieldsType)
                    {
                        case PrevLoadedFilds.Contact:
                            // For example, "Name;Email=Mail" fills the order's Name from the
                            // contact's Name and the order's Email from the contact's Mail.
                            string[] loadUserFieldsArray = loadUserFields.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                            foreach (string f in loadUserFieldsArray)
                            {
                                if (f.Contains("="))
                                {
                                    loadField(order, f.Split('=')[0], contact[f.Split('=')[1]].Value);
                                }
                                else
                                {
                                    loadField(order, f, contact[f].Value);
                                }
                            }
                            break;
                        case PrevLoadedFilds.Order:
                            // Reuses contactSel to fetch the contact's newest order by date.
                            // Without any earlier order, nothing is prefilled.
                            contactSel = Binder["WM07_Order"].Where("WM07_WM16_id={0}", contact.PrimaryKey).Top(1).Order("WM07_Date DESC");
                            if (contactSel.Objects.Count > 0)
                            {
                                DObject o = contactSel.Objects[0];
                                loadUserFieldsArray = loadUserFields.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                foreach (string f in loadUserFieldsArray)
                                {
                                    if (f.Contains("="))
                                    {
                                        loadField(order, f.Split('=')[0], o[f.Split('=')[1]].Value);
                                    }
                                    else
                                    {
                                        loadField(order, f, o[f].Value);
                                    }
                                }
                            }
                            break;
                        default: break;
                    }
                }
            }

            // The definition file is parsed again on every build, so the radio buttons and
            // selections are rebuilt from fresh objects each request.
            if (!string.IsNullOrEmpty(orderDefinitionFile) && File.Exists(Server.MapPath(orderDefinitionFile)))
            {
                importDefinitions();

                // z definic
                deliveries.TryGetValue(order["Delivery"].AsStringN, out selectedDelivery);
                payments.TryGetValue(order["Payment"].AsStringN, out selectedPayment);

                // At this point no radio buttons exist, so this call only fixes the selection and
                // the order fields. The call after the buttons are created also checks and enables
                // them.
                updatePayments();
            }

            // "TotalWithTax" adds the order's stored delivery price to the basket total. The four
            // box values are PlaceHolder markup whose ids carry the module key, so FindControl can
            // locate them below.
            tag = createMainTemplateControl(order,
                                            ref tagName,
                                            new string[] {"Count", "Total", "PriceWithTax", "TotalWithTax",
                                                          "OnNextPage", "OnPrevPage",
                                                          "OnSaveOrder",
                                                          "deliveryBox", "paymentBox", "priceBox", "totalPriceBox"},

                                            new object[] {basket.Count, basket.Price, basket.PriceWithTax, basket.PriceWithTax + order["DeliveryPrice"].AsDoubleN,
                                                          Page.ClientScript.GetPostBackEventReference(this, "nextPage"), Page.ClientScript.GetPostBackEventReference(this, "prevPage"),
                                                          Page.ClientScript.GetPostBackEventReference(this, "saveOrder"),
                                                          "<asp:PlaceHolder id=\"" + moduleKey + "_deliveryBox\" runat=\"server\" />",
                                                          "<asp:PlaceHolder id=\"" + moduleKey + "_paymentBox\" runat=\"server\" />",
                                                          "<asp:PlaceHolder id=\"" + moduleKey + "_priceBox\" runat=\"server\" />",
                                                          "<asp:PlaceHolder id=\"" + moduleKey + "_totalPriceBox\" runat=\"server\" />"
                                                        });

			Controls.Add(tag);

            // Basket rows are added under the control named by tagName. tagName is then cleared so
            // the per-item template calls are given no container name.
            Control c = StormCMSSystem.FindControlFullRecursive(tag, tagName);

            if (c != null)
            {
                tagName = "";

                foreach (CatalogBasket.BasketItem basketItem in basket.Items.Values)
                {
                    c.Controls.Add(createTemplateControl(getTemplateContent(itemTemplate, defaultItemTemplate, itemTemplateFile), basketItem.Catalog,
                                   ref tagName, new string[] { "Item", "Count", "Total", "TotalWithTax", "ItemVariant" },
                                                                new object[] { basketItem,
                                                                                basketItem.Count,
                                                                                basketItem.Price,
                                                                                basketItem.PriceWithTax,
                                                                                basketItem.variant }
                                  ));
                }
            }

            // Choice boxes and price labels exist only when definitions were loaded.
            if (payments != null)
            {
                Control deliveryBox = tag.FindControl(moduleKey + "_deliveryBox");
                Control paymentBox = tag.FindControl(moduleKey + "_paymentBox");

                Control priceBox = tag.FindControl(moduleKey + "_priceBox");
                Control totalPriceBox = tag.FindControl(moduleKey + "_totalPriceBox");

                if (priceBox != null)
                {
                    priceLabel = new Anthem.Label();
                    priceLabel.AutoUpdateAfterCallBack = true;
                    priceBox.Controls.Add(priceLabel);
                }

                if (totalPriceBox != null)
                {
                    totalPriceLabel = new Anthem.Label();
                    totalPriceLabel.AutoUpdateAfterCallBack = true;
                    totalPriceBox.Controls.Add(totalPriceLabel);
                }

                // Each definition keeps its radio button so updatePayments can check, uncheck or
                // disable it. The ids "payment_" + Id and "delivery_" + Id are what the
                // CheckedChanged handlers strip back to the dictionary key.
                if (deliveryBox != null && paymentBox != null)
                {
                    foreach (PaymentDefinition pd in payments.Values)
                    {
                        Anthem.RadioButton rb = new Anthem.RadioButton();
                        pd.RadioButton = rb;
                        rb.CssClass = "payment-item payment-item-" + pd.Id;
                        rb.GroupName = String.Format("{0}_payments", moduleKey);
                        rb.Text = pd.Title;
                        rb.ToolTip = pd.Description;
                        rb.ID = String.Format("payment_{0}", pd.Id);
                        rb.AutoCallBack = true;
                        rb.AutoUpdateAfterCallBack = true;
                        rb.CheckedChanged += new EventHandler(payment_CheckedChanged);
                        paymentBox.Controls.Add(rb);
                        paymentBox.Controls.Add(new LiteralControl(String.Format("<div class=\"payment-desc payment-desc-{0}\">{1}</div>", pd.Id, pd.Description)));
                        paymentBox.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div>"));
                    }

                    foreach (DeliveryDefinition dd in deliveries.Values)
                    {
                        Anthem.RadioButton rb = new Anthem.RadioButton();
                        dd.RadioButton = rb;
                        rb.CssClass = "delivery-item delivery-item-" + dd.Id;
                        rb.GroupName = String.Format("{0}_delivery", moduleKey);
                        rb.Text = dd.Title;
                        rb.ToolTip = dd.Description;
                        rb.ID = String.Format("delivery_{0}", dd.Id);
                        rb.CheckedChanged += new EventHandler(delivery_CheckedChanged);
                        rb.AutoCallBack = true;
                        rb.AutoUpdateAfterCallBack = true;
                        deliveryBox.Controls.Add(rb);
                        deliveryBox.Controls.Add(new LiteralControl(String.Format("<div class=\"delivery-desc delivery-desc-{0}\">{1}</div>", dd.Id, dd.Description)));
                        deliveryBox.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div>"));
                    }

                    updatePayments();

                    if (!string.IsNullOrEmpty(changeClientCallback))
                    {
                        Anthem.Manager.Register(Page);
                        Anthem.Manager.AddScriptForClientSideEval(changeClientCallback);
                    }
                }
            }

            // Walks down through first children to the first HTML element.
            while (!(tag is HtmlControl) && tag.Controls.Count > 0)
            {
                tag = tag.Controls[0];
            }

            // Adds " payment-<id> delivery-<id>" to that element's class so the page styling can
            // depend on the chosen options. A missing class attribute just produces the added
            // part.
            if (tag is HtmlControl && selectedDelivery != null && selectedPayment != null)
            {
                string cls = ((HtmlControl)tag).Attributes["class"];
                cls += " payment-" + selectedPayment.Id;
                cls += " delivery-" + selectedDelivery.Id;

                ((HtmlControl)tag).Attributes["class"] = cls; 
            }
        }

        /// <summary>
        /// Payments are read first because each DeliveryPayment looks up its payment in that
        /// dictionary. A duplicate Id makes Dictionary.Add throw, and a DeliveryPayment naming an
        /// undefined payment makes the lookup throw. Descendants also finds elements nested
        /// anywhere in the file.
        /// </summary>
        private void importDefinitions()
        {
            XDocument doc = XDocument.Load(Server.MapPath(orderDefinitionFile));

            payments = new Dictionary<string, PaymentDefinition>();

            // payments
            foreach (XElement e in doc.Descendants("Payment"))
            {
                PaymentDefinition p = new PaymentDefinition(e);
                payments.Add(p.Id, p);
            }

            // deliveries
            deliveries = new Dictionary<string, DeliveryDefinition>();
            foreach (XElement e in doc.Descendants("Delivery"))
            {
                DeliveryDefinition d = new DeliveryDefinition(e);
                deliveries.Add(d.Id, d);

                foreach (XElement dpe in e.Descendants("DeliveryPayment"))
                {
                    DeliveryPayment dp = new DeliveryPayment(dpe, payments);

                    d.Payments.Add(dp.Payment.Id, dp);
                    
                    foreach (XElement dpp in dpe.Descendants("DeliveryPrice"))
                    {
                        dp.Prices.Add(new DeliveryPrice(dpp));
                    }
                }
            }

            // Raised once both dictionaries are complete, so handlers can inspect or adjust the
            // loaded definitions.
            if (OnDefinitionLoaded != null) OnDefinitionLoaded(this, new EventArgs());
        }

        /// <summary>
        /// Settles the delivery and payment pair and the delivery price, writes them into the draft
        /// order, and refreshes radio buttons and labels. Preconditions: deliveries must be
        /// non-empty, and each delivery's DefaultPayment must be a payment listed under that
        /// delivery, otherwise the lookups below throw. A handler that turns off DefaultCheck must
        /// leave both selections set.
        /// </summary>
        private void updatePayments()
        {
            double deliveryPrice = 0;
            bool defaultCheck = true;

            // uzivatelska definice ?
            if (OnCheckDefinition != null)
            {
                CheckDefinitionEventArgs e = new CheckDefinitionEventArgs(this);
                if (selectedDelivery != null) e.SelectedDeliveryId = selectedDelivery.Id;
                if (selectedPayment != null) e.SelectedPaymentId = selectedPayment.Id;
                
                OnCheckDefinition(this, e);

                // An id the handler leaves as "" keeps the current selection. An id that does not
                // exist makes the dictionary indexer throw.
                if (e.SelectedDeliveryId != "") selectedDelivery = deliveries[e.SelectedDeliveryId];
                if (e.SelectedPaymentId != "") selectedPayment = payments[e.SelectedPaymentId];
                defaultCheck = e.DefaultCheck;
                deliveryPrice = e.Price; 
            }
            
            if (defaultCheck)
            {
                // With nothing chosen, the first delivery the dictionary enumerates is taken.
                if (selectedDelivery == null)
                {
                    // zvolime prvni zaznam
                    foreach (DeliveryDefinition d in deliveries.Values)
                    {
                        selectedDelivery = d;
                        break;
                    }
                }

                // no payment chosen yet: the delivery's default
                if (selectedPayment == null) selectedPayment = payments[selectedDelivery.DefaultPayment];

                // Payments the delivery does not allow are unchecked and disabled. If the selected
                // payment is one of them, it falls back to the delivery's DefaultPayment.
                foreach (PaymentDefinition p in payments.Values)
                {
                    if (selectedDelivery.Payments.ContainsKey(p.Id))
                    {
                        if (p.RadioButton != null) p.RadioButton.Enabled = true;
                    }
                    else
                    {
                        if (p == selectedPayment) selectedPayment = payments[selectedDelivery.DefaultPayment];
                        if (p.RadioButton != null)
                        {
                            p.RadioButton.Checked = false;
                            p.RadioButton.Enabled = false;
                        }
                    }
                }

                if (selectedDelivery.RadioButton != null) selectedDelivery.RadioButton.Checked = true;
                if (selectedPayment.RadioButton != null) selectedPayment.RadioButton.Checked = true;

                // Throws KeyNotFoundException if the selected payment is not configured for this
                // delivery. That is why DefaultPayment must be listed under its delivery.
                DeliveryPayment payment = selectedDelivery.Payments[selectedPayment.Id];

                deliveryPrice = payment.Price;

                // The first tier with From <= basket total with tax < To replaces the base price.
                // With tiers 0–1000 at 99 and 1000–max at 49, a basket of 1500 costs 49 to
                // deliver. If no tier matches, the base Price stays.
                if (payment.Prices.Count > 0)
                {
                    foreach (DeliveryPrice p in payment.Prices)
                    {
                        if ((basket.PriceWithTax >= p.TotalPriceFrom) && (basket.PriceWithTax < p.TotalPriceTo))
                        {
                            deliveryPrice = p.Price;
                            break;
                        }
                    }
                }

                // Delivery is free only when the limit is positive and strictly below the basket
                // total. With a limit of 2000, a basket of 2500 ships free, but a basket of
                // exactly 2000 does not.
                if (selectedDelivery.ZeroPriceLimit > 0 && selectedDelivery.ZeroPriceLimit < basket.PriceWithTax) deliveryPrice = 0;
            }

            order["DeliveryPrice"].Value = deliveryPrice;

            order["Delivery"].Value = selectedDelivery.Id;
            order["Payment"].Value = selectedPayment.Id;

            if (OnPaymentChange != null)
            {
                OnPaymentChange(this, new DObjectEventArgs(order));
                // Re-read because the handler may have changed the order's delivery price.
                deliveryPrice = order["DeliveryPrice"].AsDoubleN;
            }

            // "N0" formats with the current culture and no decimal places.
            if (priceLabel != null) priceLabel.Text = deliveryPrice.ToString("N0");
            if (totalPriceLabel != null) totalPriceLabel.Text = (deliveryPrice + basket.PriceWithTax).ToString("N0");
        }

        /// <summary>
        /// Unchecking a button leaves the selection as it is but still recalculates. Substring(9)
        /// strips "delivery_", so an id "delivery_post" selects key "post".
        /// </summary>
        void delivery_CheckedChanged(object sender, EventArgs e)
        {
            if (((Anthem.RadioButton)sender).Checked)
            {
                selectedDelivery = deliveries[((Anthem.RadioButton)sender).ID.Substring(9)];
            }
            
            updatePayments();
        }

        /// <summary>
        /// Substring(8) strips the eight characters of "payment_" to get the payment key.
        /// </summary>
        void payment_CheckedChanged(object sender, EventArgs e)
        {
            if (((Anthem.RadioButton)sender).Checked)
            {
                selectedPayment = payments[((Anthem.RadioButton)sender).ID.Substring(8)];
            }

            updatePayments();
        }

        /// <summary>
        /// The email is validated only when one was entered. For each non-standing reservation, any
        /// active reservation row for the same catalog item and reservation definition counts as
        /// already taken. The error text is returned through msg.
        /// </summary>
        private bool checkOrder(ref string msg)
        {
            bool r = true;

            if (!order["Email"].IsNullOrDBNull)
            {
                r = StormCMSSystem.CheckEmailValid(order["Email"].AsStringN);
                if (!r)
                {
                    msg = "Neplatná e-mailová adresa.";
                    return r;
                }
            }

            foreach (CatalogBasket.BasketItem basketItem in basket.Items.Values)
            {
                foreach (CatalogBasket.BasketReservation reservation in basketItem.Reservations.Values)
                {
                    if (!reservation.Standing && Binder["WM08_OrderProduct"].Join("WM27_OrderProductRezervation", "WM27_WM08_id=WM08_id AND WM27_activity=1", false).Where("WM08_WM05_id = {0} AND WM27_WM17_id={1}", basketItem.Catalog.PrimaryKey, reservation.Definition.PrimaryKey).Objects.Count > 0)
                    {
                        msg = rezervationErrorMessage;
                        return false;
                    }
                }
            }

            return r;
        }

        /// <summary>
        /// NVelocity runs first when the template holds "!NVELOCITY", matched without regard to
        /// case. {Items} is swapped for #Items# before order.ToString fills the order's {Field}
        /// placeholders, and the marker is then replaced with one rendering of mailItemTemplate per
        /// WM08_OrderProduct line.
        /// </summary>
        string formatMailMessage(string msg, DObject order)
        {
            if (msg.ToUpper().Contains("!NVELOCITY"))
            {
                msg = StormCMSSystem.FormatNVTemplate(msg, new string[] { "sender", "obj" }, new object[] { this, order });
            }
            msg = msg.Replace("{Items}", "#Items#");
            msg = order.ToString(msg);
            if (msg.Contains("#Items#"))
            {
                string itemsTxt = "";

                foreach (DObject item in order.Slaves["WM08_OrderProduct", ""])
                {
                    if (mailItemTemplate.ToUpper().Contains("!NVELOCITY"))
                    {
                        itemsTxt += StormCMSSystem.FormatNVTemplate(mailItemTemplate, new string[] { "sender", "obj" }, new object[] { this, item });
                    }
                    else
                    {
                        itemsTxt += item.ToString(mailItemTemplate);
                    }
                }

                msg = msg.Replace("#Items#", itemsTxt);
            }

            return msg;
        }

        /// <summary>
        /// The Id, Title, Description and DefaultPayment attributes are required, and a missing one
        /// throws. ZeroPriceLimit is optional and defaults to 0, which means no free-delivery
        /// limit. Numbers are parsed with the current culture.
        /// </summary>
        public class DeliveryDefinition
        {
            public string Id { get; set; }

            public string Title { get; set; }

            public string Description { get; set; }

            public string DefaultPayment { get; set; }

            public double ZeroPriceLimit { get; set; }            

            public Dictionary<string, DeliveryPayment> Payments = new Dictionary<string, DeliveryPayment>();

            public Anthem.RadioButton RadioButton { get; set; }

            public DeliveryDefinition(XElement e)
            {
                Id = e.Attribute("Id").Value;
                Title = e.Attribute("Title").Value;
                Description = e.Attribute("Description").Value;
                DefaultPayment = e.Attribute("DefaultPayment").Value;
                ZeroPriceLimit = 0;

                if (e.Attribute("ZeroPriceLimit") != null) ZeroPriceLimit = Convert.ToDouble(e.Attribute("ZeroPriceLimit").Value);
            }
        }

        /// <summary>
        /// Id and Title are required and Description is optional. A failure is rethrown with the
        /// element's XML text in the message so the bad entry can be found.
        /// </summary>
        public class PaymentDefinition
        {
            public string Id { get; set; }

            public string Title { get; set; }

            public string Description { get; set; }

            public Anthem.RadioButton RadioButton { get; set; }

            public PaymentDefinition(XElement e)
            {
                try
                {
                    Id = e.Attribute("Id").Value;
                    Title = e.Attribute("Title").Value;
                    Description = "";
                    if (e.Attribute("Description")!=null) Description = e.Attribute("Description").Value;
                }
                catch (Exception ex)
                {
                    throw new Exception(String.Format("Chyba formátu '{0}' pro {1}", e.ToString(), GetType().Name), ex);
                }
            }
        }

        /// <summary>
        /// Links one payment to a delivery with a base Price. Prices holds optional tiers by basket
        /// total. The Payment attribute must match an Id from the payments dictionary.
        /// </summary>
        public class DeliveryPayment
        {
            public double Price { get; set; }

            public PaymentDefinition Payment { get; set; }
            
            public List<DeliveryPrice> Prices = new List<DeliveryPrice>();

            public DeliveryPayment(XElement e, Dictionary<string, PaymentDefinition> payments)
            {
                Price = Convert.ToDouble(e.Attribute("Price").Value);
                Payment = payments[e.Attribute("Payment").Value];
            }
        }

        /// <summary>
        /// Covers the half-open range [From, To) of the basket total with tax. A missing From means
        /// 0 and a missing To means no upper bound.
        /// </summary>
        public class DeliveryPrice
        {
            public double TotalPriceFrom { get; set; }            

            public double TotalPriceTo { get; set; }

            public double Price { get; set; }

            public DeliveryPrice(XElement e)
            {
                if (e.Attribute("From") != null) TotalPriceFrom = Convert.ToDouble(e.Attribute("From").Value);
                else TotalPriceFrom = 0;

                if (e.Attribute("To") != null) TotalPriceTo = Convert.ToDouble(e.Attribute("To").Value);
                else TotalPriceTo = double.MaxValue;

                Price = Convert.ToDouble(e.Attribute("Price").Value);
            }
        }

        /// <summary>
        /// Carries the current selection into OnCheckDefinition and the handler's decisions back
        /// out. Empty ids mean no change. DefaultCheck false skips the built-in rules and uses
        /// Price as the delivery price.
        /// </summary>
        public class CheckDefinitionEventArgs : EventArgs
        {
            public bool DefaultCheck { get; set; }

            public string SelectedPaymentId { get; set; }

            public string SelectedDeliveryId { get; set; }

            public double Price { get; set; }

            public CMNewOrderControl Order { get; set; }

            public CheckDefinitionEventArgs(string selectedPaymentId,
                                            string selectedDeliveryId,
                                            CMNewOrderControl order)
            {
                SelectedPaymentId = selectedPaymentId;
                SelectedDeliveryId = selectedDeliveryId;
                Order = order; 
                DefaultCheck = true;
                Price = 0;
            }

            public CheckDefinitionEventArgs(CMNewOrderControl order)
            {
                SelectedPaymentId = "";
                SelectedDeliveryId = "";
                Order = order;
                DefaultCheck = true;
                Price = 0;
            }
        }

        /// <summary>
        /// Dispatches on the prefix of the postback argument. Without a draft order, for example
        /// when the session expired or the basket was empty, the user is redirected to redirectUrl
        /// or Default.aspx. Redirecting with true ends the response.
        /// </summary>
        public void RaisePostBackEvent(string eventArgument)
        {
            if (order == null)
            {
                string url = redirectUrl;
                if (url == "") url = "Default.aspx";
                Response.Redirect(url, true);
            }

            string msg = "";

            string eventName = "nextPage";
            if (eventArgument.StartsWith(eventName))
            {
                // Form values are read into the order from controls with the given id prefixes.
                // The page advances only when both that update and checkOrder succeed, otherwise
                // the message is shown.
                if (DObjectDetail.UpdateObject(this, order, ref msg, new string[] { "Order_", "dobjectPropertyEdit_" }) && checkOrder(ref msg))
                {                    
                    Response.Redirect(URL.ChangeQuery(Request.Url.ToString(), "newOrderPage=" + (CurrentPage + 1).ToString()), true);
                }
                else
                {
                    StormCMSSystem.AddClientMessage(Page, msg, "", MessageTimeout);
                }

                return;
            }

            eventName = "prevPage";
            if (eventArgument.StartsWith(eventName))
            {
                // Going back stores the form values without validating them, so incomplete input
                // is not lost.
                if (CurrentPage == 0)
                {
                    throw new Exception("Toto je první strana objednávky. Nelze přejít na předchozí stranu.");
                }
                else
                {
                    DObjectDetail.UpdateObject(this, order, ref msg, new string[] { "Order_", "dobjectPropertyEdit_" });
                    Response.Redirect(URL.ChangeQuery(Request.Url.ToString(), "newOrderPage=" + (CurrentPage - 1).ToString()), true);
                }
                return;
            }

            eventName = "saveOrder";
            if (eventArgument.StartsWith(eventName))
            {
                // Everything up to the commit runs inside one binder transaction. Any exception
                // rolls it back, logs it and returns without a message to the user.
                if (DObjectDetail.UpdateObject(this, order, ref msg, new string[] { "Order_", "dobjectPropertyEdit_" }) && checkOrder(ref msg))
                {                      
                    object t = Binder.BeginTransaction();
                    try
                    {
                        order["Date"].Value = DateTime.Now;
                        order["ModuleKey"].Value = moduleKey;
                        order["Price"].Value = basket.Price;
                        order["PriceWithTax"].Value = basket.PriceWithTax;

                        // A number is assigned only once, so saving again after an earlier failure
                        // keeps the same number.
                        if (order["Number"].IsNullOrDBNull)
                        {
                            order["Number"].Value = order.ToString(Serie.GetNextSerieNumber("WM07_Order", "WM07_Number", Binder, orderNumberPrefix, orderNumberSuffix, orderNumberLength));
                        }

                        // Basket attributes are copied by field name. Keys the order does not have
                        // are skipped by the empty catch.
                        foreach (string key in basket.OrderAttributes.Keys)
                        {
                            try
                            {
                                order[key].Value = basket.OrderAttributes[key];
                            }
                            catch
                            {
                            }
                        }

                        try
                        {
                            order["PriceTotal"].Value = basket.PriceWithTax + order["DeliveryPrice"].AsDoubleN;
                        }
                        catch { }

                        // An order without a linked contact gets a new one created from its own
                        // data. The loadUserFields pairs are then read in reverse: with "A=B", the
                        // order's A is written into the contact's B.
                        DObject contact = order["WM16_id"].LinkObject;

                        if (contact == null)
                        {
                            contact = StormCMSSystem.AddContact(order);
                        }

                        if (contact != null)
                        {
                            foreach (string f in loadUserFields.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                            {
                                if (f.Contains("="))
                                {
                                    saveField(contact, f.Split('=')[1], order[f.Split('=')[0]].Value);
                                }
                                else
                                {
                                    saveField(contact, f, order[f].Value);
                                }
                            }

                            contact.Save();
                            if (StormCMSSystem.LoggedUser != null) ((CMSUserInfo)StormCMSSystem.LoggedUser).ReloadContact();
                        }

                        // If the order does not save, the transaction is rolled back and the
                        // binder's last message is shown on a single line.
                        if (!order.Save())
                        {
                            Binder.RollBackTransaction(t);
                            StormCMSSystem.AddClientMessage(Page, order.Binder.GetLastMessage().Replace(Environment.NewLine, ""), "", MessageTimeout);
                            return;
                        }

                        StormSystem.LogMessage(LogType.Info, order.ToString("CMNewOrderControl: Vytvořena objednávka {Number}"), order.ToString());

                        // Order lines are created as slaves of the saved order. Unit prices are
                        // the basket line totals divided by Count.
                        foreach (CatalogBasket.BasketItem basketItem in basket.Items.Values)
                        {
                            DObject orderProduct = order.Slaves.NewObject("WM08_OrderProduct", "", true);

                            orderProduct["WM05_id"].Value = basketItem.Catalog.PrimaryKey;
                            orderProduct["Amount"].Value = basketItem.Count;
                            orderProduct["Price"].Value = basketItem.Price / basketItem.Count;
                            orderProduct["PriceWithTax"].Value = basketItem.PriceWithTax / basketItem.Count;
                            orderProduct["Code"].Value = basketItem.Catalog["Code"].AsStringN;
                            orderProduct["Name"].Value = basketItem.Catalog["Name"].AsStringN;
                            orderProduct["TotalPrice"].Value = basketItem.PriceWithTax;

                            string variantDesc = basketItem.VariantText;

                            // When WM08_OrderProduct has no WM18 link field, the price category
                            // name is added to the variant text instead. Variant "Red" with
                            // category "Student" becomes "Red, Student".
                            if (basketItem.PriceCategory != null)
                            {
                                if (orderProduct.Definition.FindField("WM08_WM18_id") != null)
                                {
                                    orderProduct["WM18_id"].Value = basketItem.PriceCategory.PrimaryKey;    
                                }
                                else
                                {
                                    variantDesc += String.IsNullOrEmpty(variantDesc) ? "" : ", ";
                                    variantDesc += basketItem.PriceCategory["Name"].AsStringN;
                                }
                            }

                            orderProduct["Variant"].Value = variantDesc;

                            if (basketItem.ProductVariant != null && basketItem.ProductVariant.CatalogVariant != null)
                            {
                                orderProduct["WM34_id"].Value = basketItem.ProductVariant.CatalogVariant.PrimaryKey;
                            }

                            // Records the stock on hand before this order's decrement, and only
                            // when the field exists.
                            if (orderProduct.PropertyByName("WM08_StoreAmount", false, false) != null)
                            {
                                if (basketItem.ProductVariant != null && basketItem.ProductVariant.CatalogVariant != null)
                                {
                                    orderProduct["StoreAmount"].Value = basketItem.ProductVariant.CatalogVariant["Amount"].AsDoubleN;
                                }
                                else
                                {
                                    orderProduct["StoreAmount"].Value = basketItem.Catalog["Amount"].AsDoubleN;
                                }
                            }

                            foreach (string key in basketItem.Attributes.Keys)
                            {
                                try
                                {
                                    orderProduct[key].Value = basketItem.Attributes[key];
                                }
                                catch
                                {
                                }
                            }

                            // rezervace
                            foreach (KeyValuePair<int, CatalogBasket.BasketReservation> pair in basketItem.Reservations)
                            {
                                for (int res = 0; res < pair.Value.Count; res++)
                                {
                                    DObject rezerv = orderProduct.Slaves.NewObject("WM27_OrderProductRezervation", "", true);
                                    rezerv["WM17_id"].Value = pair.Value.Definition.PrimaryKey;
                                    rezerv["PriceWithTax"].Value = pair.Value.PriceWithTax;
                                    rezerv["Count"].Value = 1;
                                }
                            }

                            orderProduct.Save();

                            // odjeti zaznamu ze skladu
                            if (removeProducts)
                            {
                                if (basketItem.ProductVariant != null && basketItem.ProductVariant.CatalogVariant != null)
                                {
                                    DObject variant = Binder.GetObject("WM34_Variant", basketItem.ProductVariant.CatalogVariant.PrimaryKey);
                                    if (basketItem.Count > variant["Amount"].AsDoubleN)
                                    {
                                        variant["Amount"].Value = 0;
                                    }
                                    else
                                    {
                                        variant["Amount"].Value = variant["Amount"].AsDoubleN - basketItem.Count;
                                    }
                                    variant.Save();
                                }
                                else
                                {
                                    DObject product = Binder.GetObject("WM05_Catalog", basketItem.Catalog.PrimaryKey);
                                    if (basketItem.Count > product["Amount"].AsDoubleN)
                                    {
                                        product["Amount"].Value = 0;
                                    }
                                    else
                                    {
                                        product["Amount"].Value = product["Amount"].AsDoubleN - basketItem.Count;
                                    }
                                    product.Save();
                                }
                            }
                        }

                        Binder.CommitTransaction(t);

                        if (OnOrderAfterSave != null)
                        {
                            OnOrderAfterSave(this, new DObjectEventArgs(order));
                        }

                    }
                    catch (Exception ex)
                    {
                        Binder.RollBackTransaction(t);
                        StormCMSSystem.LogException(new Exception("Chyba vytvoření objednávky", ex));
                        return;
                    }

                    // A configured redirect URL is passed through order.ToString. When a client
                    // message is set, the URL goes with the message, and the direct redirect at
                    // the end happens only without one.
                    string url = redirectUrl;
                    if (url == "")
                    {
                        url = "Default.aspx";
                    }
                    else
                    {
                        url = order.ToString(url);
                    }
                    
                    if (clientMessage != "") StormCMSSystem.AddClientMessage(Page, clientMessage, "", MessageTimeout, url );

                    // Clearing the basket and the session key makes the next visit start a new
                    // draft. The local order stays available for the mails below.
                    basket.Clear();

                    Page.Session["newOrder_" + moduleKey] = null;                                        

                    // The admin mail is sent only when an admin address is configured.
                    string body = getTemplateContent(null, adminMailTemplate, adminMailTemplateFile);

                    if (adminMailAddress != "" && body != null)
                    {
                        body = formatMailMessage(body, order);

                        MailHelper.SendMail(senderMailAddress,
                                               adminMailAddress,
                                               "",
                                               order.ToString(adminMailSubject),
                                               body,
                                               adminMailIsHtml, null, true, (int)order.PrimaryKey);
                    }
                    
                    body = getTemplateContent(null, clientMailTemplate, clientMailTemplateFile);

                    if (sendClientMail && body != "")
                    {                        
                        body = formatMailMessage(body, order);

                        string[] mailAttachements = null;

                        if (!String.IsNullOrEmpty(clientMailAddFiles))
                        {
                            mailAttachements = clientMailAddFiles.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < mailAttachements.Length; i++)
                            {
                                if (!File.Exists(mailAttachements[i]))
                                {
                                    mailAttachements[i] = Server.MapPath(mailAttachements[i]);
                                }
                            }
                        }

                        StormCMSSystem.SendMail(senderMailAddress,
                                                   order["Email"].AsStringN,
                                                   "",
                                                   order.ToString(clientMailSubject),
                                                   body,
                                                   clientMailIsHtml, mailAttachements, true, (int)order.PrimaryKey);
                    }

                    if (muzoPaymentType > -1 && order["Payment"].AsInt32Null_1 == muzoPaymentType)
                    {
                        WebPay.PayOrder(Page, order);                        
                    }
                    
                    if (clientMessage == "" && url != "") Response.Redirect(url, true);
                }
                else
                {
                    StormCMSSystem.AddClientMessage(Page, msg, "", MessageTimeout);
                }
                return;
            }

            // The recipient is whatever follows the "testClientMail" prefix in the argument. The
            // mail is built from the current session draft and sends no attachments.
            eventName = "testClientMail";

            if (eventArgument.StartsWith(eventName))
            {
                string mail = eventArgument.Substring(eventName.Length);

                string body = getTemplateContent(null, clientMailTemplate, clientMailTemplateFile);

                body = formatMailMessage(body, order);

                StormCMSSystem.SendMail(senderMailAddress,
                                          mail,
                                          order.ToString(clientMailSubject),
                                          body,
                                          clientMailIsHtml);

            }

            // Works like the client test mail, but with the admin template, subject and HTML flag.
            eventName = "testAdminMail";

            if (eventArgument.StartsWith(eventName))
            {
                string mail = eventArgument.Substring(eventName.Length);

                string body = getTemplateContent(null, adminMailTemplate, adminMailTemplateFile);

                body = formatMailMessage(body, order);
                
                StormCMSSystem.SendMail(senderMailAddress,
                                          mail,
                                          order.ToString(adminMailSubject),
                                          body,
                                          adminMailIsHtml);     
            }
        }
    }
}
