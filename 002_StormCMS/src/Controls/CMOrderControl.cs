using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using StormCMS;
using StormCMS.Controls;
using DynamicObjects;
using EvnoTia;

namespace StormCMS.Controls
{
	/// <summary>
	/// Control pro zpracovani objednavky.
	/// </summary>
	public class CMOrderControl : ModuleControl, IPostBackEventHandler
	{
		private LiteralControl scriptControl;
		
		private string alertMessage = "Vaše objednávka byla zpracována.";
		
		private string adminMailAddress = "";
		private string senderMailAddress = "";
		private bool sendClientMail = true;
		
		private string adminMailTemplateFile = "";
		private string adminMailTemplate = "";
		private string adminMailSubject;
		private bool adminMailIsHtml;
		
		private string clientMailTemplateFile = "";
		private string clientMailTemplate = "";
		private string clientMailSubject;
		private bool clientMailIsHtml;
		
		private string orderNumberPrefix = "";
		private int orderNumberLength = 4;
		
		private string mailItemTemplate = "";
		
		private bool saveOrder = true;
		
		private string productIdRequestName = "productId";
		private int productId = -1;
		
		private HtmlInputHidden antiSpamInput;
		
		
		/// <summary>
		/// Identifikator zbozi, ke kteremu se objednavka vztahuje. 
		/// </summary>
		/// <remarks>
		/// Pokud je zadan, predplni se udaje v detailu objednavky.
		/// </remarks>
		protected int internalProductId
		{
			get
			{
				// An explicitly set ProductId takes precedence over the query string. The query
				// value goes through Convert.ToInt32, so a non-numeric value throws.
				if (productId > -1)
					return productId;
				
				if (Page.Request[productIdRequestName] != null && Page.Request[productIdRequestName] != "")
					return Convert.ToInt32(Page.Request[productIdRequestName]);
					
				return -1;
			}
		}
		
		
		/// <summary>
		/// Jmeno parametru v Query String, ve kterem je zadano id zbozi.
		/// </summary>
		/// <remarks>
		/// Default hodnota je productId.
		/// </remarks>
		public string ProductIdRequestName
		{
			get
			{
				return productIdRequestName;
			}
			set
			{
				productIdRequestName = value;
			}
		}
		
		/// <summary>
		/// Identifikator zbozi.
		/// </summary>
		public int ProductId
		{
			get
			{
				return productId;
			}
			set
			{
				productId = value;
			}
		}
		
		/// <summary>
		/// Priznak ulozeni objednavky do databaze.
		/// </summary>
		public bool SaveOrder
		{
			get
			{
				return saveOrder;
			}
			set
			{
				saveOrder = value;
			}
		}
		
		/// <summary>
		/// Delka cisla objednavky.
		/// </summary>
		/// <remarks>
		/// Pokud je cislo objednavky kratsi nez udana delka, je doplneno nulama zleva.
		/// </remarks>
		public int OrderNumberLength
		{
			get
			{
				return orderNumberLength;
			}
			set
			{
				orderNumberLength = value;
			}
		}
		
		/// <summary>
		/// Prefix cisla objednavky.
		/// </summary>
		/// <remarks>
		/// <para>Muze obsahovat promenne ze seznamu fields. Pro prevod je pouzita metoda
		/// <see cref="StormCMSSystem.FormatTemplate(System.Object, System.String, System.String[], System.Object[])"/>.
		/// </para>
		/// </remarks>
		public string OrderNumberPrefix
		{
			get
			{
				return orderNumberPrefix;
			}
			set
			{
				orderNumberPrefix = value;
			}
		}
		
		/// <summary>
		/// Adresa na kterou dojde k presmerovani po zpracovani objednavky.
		/// </summary>
		/// <remarks>
		/// <para>Muze obsahovat promenne ze seznamu fields. Pro prevod je pouzita metoda
		/// <see cref="StormCMSSystem.FormatTemplate(System.Object, System.String, System.String[], System.Object[])"/>.
		/// </para>
		/// </remarks>
		public string RedirectPage
		{
			get
			{
				return redirectUrl;
			}
			set
			{
				redirectUrl = value;
			}
		}
		
		/// <summary>
		/// Text zpravy, ktera je zobrazena klientovi po zpracovani objednavky na strane klienta.
		/// </summary>
		/// <remarks>
		/// <para>Muze obsahovat promenne ze seznamu fields. Pro prevod je pouzita metoda
		/// <see cref="StormCMSSystem.FormatTemplate(System.Object, System.String, System.String[], System.Object[])"/>.
		/// </para>
		/// </remarks>
		public string AlertMessage
		{
			get
			{
				return alertMessage;
			}
			set
			{
				alertMessage = value;
			}
		}
		
		/// <summary>
		/// Priznak, zda je zprava pro administratora html.
		/// </summary>
		public bool AdminMailIsHtml
		{
			get
			{
				return adminMailIsHtml;
			}
			set
			{
				adminMailIsHtml = value;
			}
		}
		
		/// <summary>
		/// Priznak, zda je zprava pro klienta je html.
		/// </summary>
		public bool ClientMailIsHtml
		{
			get
			{
				return clientMailIsHtml;
			}
			set
			{
				clientMailIsHtml = value;
			}
		}
		
		/// <summary>
		/// E-Mailova adresa administratora.
		/// </summary>
		public string AdminMailAddress
		{
			get
			{
				return adminMailAddress;
			}
			set
			{
				adminMailAddress = value;
			}
		}
		
		/// <summary>
		/// E-mailova adresa odesilatele.
		/// </summary>
		public string SenderMailAddress
		{
			get
			{
				return senderMailAddress;
			}
			set
			{
				senderMailAddress = value;
			}
		}
		
		/// <summary>
		/// Priznak, zda posilat zakaznikovi mail o objednavce.
		/// </summary>
		public bool SendClientMail
		{
			get
			{
				return sendClientMail;
			}
			set
			{
				sendClientMail = value;
			}
		}
		
		/// <summary>
		/// Soubor sablony emailu administratora.
		/// </summary>
		/// <remarks>
		/// Pokud nastaveni AdminMailTemplateFile, pak se pouzije sablona z daneho souboru.
		/// Pokud neni tato vlastnost nastavena, pouzije se vlastnost <see cref="StormCMS.Controls.CMOrderControl.AdminMailTemplate">AdminMailTemplate</see>.
		/// </remarks>
		public string AdminMailTemplateFile
		{
			get
			{
				return adminMailTemplateFile;
			}
			set
			{
				adminMailTemplateFile = value;
			}
		}
		
		/// <summary>
		/// Sablona emailu administratora.
		/// </summary>
		/// <remarks>
		/// <para>Pokud neni nastavena vlastnost <see cref="StormCMS.Controls.CMOrderControl.AdminMailTemplateFile">AdminMailTemplateFile</see>, 
		/// pouzije se hodnota vlastnosti AdminMailTemplate.</para>
		/// <para>Pokud ani ta neni zadana, pouzije se defaultni sablona OrderAdminMail.html.</para>
		/// <para>v sablone je mozno pouzit klicova slova v typu "{slovo}" zavorkach se vlozi prislusna hodnota.
		/// jako clen se bere sloupec z databaze s danym id. Pokud je v sablone placeholder {Items}, pak bude nahrazen
		/// seznamem objednanych produktu, kazdy naformatovany sablonou MailItemTemplate.
		/// </para>
		/// </remarks>
		[PersistenceMode(PersistenceMode.InnerProperty)]
		public string AdminMailTemplate
		{
			get
			{
				return adminMailTemplate;
			}
			set
			{
				adminMailTemplate = value;
			}
		}
		
		/// <summary>
		/// Soubor sablony emailu zakaznika.
		/// </summary>
		/// <remarks>
		/// Pokud nastaveni ClientMailTemplateFile, pak se pouzije sablona z daneho souboru.
		/// Pokud neni tato vlastnost nastavena, pouzije se vlastnost <see cref="StormCMS.Controls.CMOrderControl.ClientMailTemplate">ClientMailTemplate</see>.
		/// </remarks>
		public string ClientMailTemplateFile
		{
			get
			{
				return clientMailTemplateFile;
			}
			set
			{
				clientMailTemplateFile = value;
			}
		}
		
		/// <summary>
		/// Sablona emailu zakaznika.
		/// </summary>
		/// <remarks>
		/// <para>Pokud neni nastavena vlastnost <see cref="StormCMS.Controls.CMOrderControl.ClientMailTemplateFile">ClientMailTemplateFile</see>, 
		/// pouzije se hodnota vlastnosti ClientMailTemplate.</para>
		/// <para>Pokud ani ta neni zadana, pouzije se defaultni sablona OrderClientMail.html.</para>
		/// <para>v sablone je mozno pouzit klicova slova existujici v DataRecordu v typu "{slovo}" zavorkach se vlozi prislusna hodnota.
		/// jako clen se bere sloupec z databaze s danym id.
		/// </para>
		/// </remarks>
		public string ClientMailTemplate
		{
			get
			{
				return clientMailTemplate;
			}
			set
			{
				clientMailTemplate = value;
			}
		}
		
		/// <summary>
		/// Predmet emailu administratora.
		/// </summary>
		/// <remarks>Pokud neni nastaven, pouzije se hodnota z nastaveni <see cref="StormCMS.CMSSettings.SettingsType.SMTPDefaultSubject"/></remarks>
		public string AdminMailSubject
		{
			get
			{
				return adminMailSubject;
			}
			set
			{
				adminMailSubject = value;
			}
		}
		
		/// <summary>
		/// Predmet emailu zakaznika.
		/// </summary>
		/// <remarks>Pokud neni nastaven, pouzije se hodnota z nastaveni <see cref="StormCMS.CMSSettings.SettingsType.SMTPDefaultSubject"/></remarks>
		public string ClientMailSubject
		{
			get
			{
				return clientMailSubject;
			}
			set
			{
				clientMailSubject = value;
			}
		}
		
		/// <summary>
		/// Sablona jedne polozky objednavky (pouzito, pokud predmet objednavky je vice zbozi).
		/// </summary>
		/// <remarks>
		/// <para>
		/// Tato sablona se pouzije pokud je placeholder {Items} obsazen v sablone emailu nastavenim
		/// <see cref="StormCMS.Controls.CMOrderControl.AdminMailTemplate">AdminMailTemplate</see>.
		/// Na miste placeholderu se objevi seznam polozek vytvorenych formatem <see cref="StormCMS.Controls.CMOrderControl.MailItemTemplate">MailItemTemplate</see>.
		/// </para>
		/// </remarks>
		[PersistenceMode(PersistenceMode.InnerProperty)]
		public string MailItemTemplate
		{
			get
			{
				return mailItemTemplate;
			}
			set
			{
				mailItemTemplate = value;
			}
		}
		
		/// <summary>
		/// Event nastoajici po vytvoreni objednavky a pred presmerovanim.
		/// </summary>
		public static event DObjectEvent OnOrderAfterSave;
		
		/// <summary>
		/// Konstruktor.
		/// </summary>
		public CMOrderControl()
		{
			// The fields start empty, so these checks always load the default resources here.
			// Setting the properties later replaces those defaults.
			if (adminMailTemplate == "")
				adminMailTemplate = getDefaultResourceTemplate("OrderAdminMail.html");
				
			if (clientMailTemplate == "")
				clientMailTemplate = getDefaultResourceTemplate("OrderClientMail.html");
				
			if (mailItemTemplate == "")
				mailItemTemplate = getDefaultResourceTemplate("OrderMailItem.html");
			
			// Both subjects default to the SMTP default subject. Each subject is run through
			// FormatTemplate with the order, so it can contain order fields.
			adminMailSubject = StormCMSSystem.Settings[CMSSettings.SettingsType.SMTPDefaultSubject];
			clientMailSubject = StormCMSSystem.Settings[CMSSettings.SettingsType.SMTPDefaultSubject];
			AntispamTimeout = 5;
		}
		
		private string formatMailMessage(string msg, DObject order)
		{
			// A "!NVELOCITY" marker anywhere in the text, in any case, switches to NVelocity. That
			// template gets this control as "sender" and the order as "obj", and {Items} is not
			// expanded.
			if (msg.ToUpper().Contains("!NVELOCITY"))
				return StormCMSSystem.FormatNVTemplate(msg, new String[] { "sender", "obj" }, new object[] { this, order });
			
			// {Items} is swapped for a neutral marker before order.ToString fills in the order
			// fields, so that formatting does not handle it as a field. The marker is then
			// replaced by the formatted WM08_OrderProduct lines. With no lines it becomes an empty
			// string.
			msg = msg.Replace("{Items}", "#Items#");
			
			msg = order.ToString(msg);
			
			if (msg.Contains("#Items#"))
			{
				
				string lst = "";
				
				foreach(DObject part in order.Slaves["WM08_OrderProduct", ""])
					lst += StormCMSSystem.FormatTemplate(this, mailItemTemplate, part, null);
			
				msg = msg.Replace("#Items#", lst);
			}
			
			return msg;
		}
		
		/// <summary>
		/// Vytvori instanci controlu.
		/// </summary>
		protected override void createControl()
		{
			HtmlGenericControl div = new HtmlGenericControl("div");
			div.Attributes.Add("class", "cmsOrder");
			Controls.Add(div);
			
			
			scriptControl = new LiteralControl();
			Controls.Add(scriptControl);

			DObject product = Binder.GetObject("WM05_Catalog", this.internalProductId);
			
			string subItems = "";
			// The template gets the postback reference as OnSendClick, and the product may be null
			// when no product id is given. RaisePostBackEvent routes that postback to the same
			// handler as the Order_SubmitButton button.
			Control frm = createMainTemplateControl(null, ref subItems, new String[] { "OnSendClick", "product" },
			                                        new object[] {
			                                        	Page.ClientScript.GetPostBackEventReference(this, "SendClick"),
			                                        	product
			                                        });
			div.Controls.Add(frm);
			
			// The hidden input must exist before the click handler runs, because CheckAntiSpam
			// reads it.
			antiSpamInput = StormCMSSystem.AddAntiSpam(div);
			
			Control control = div.FindControl("Order_SubmitButton");
			if (control != null && control is Button)
				((Button)control).Click += new EventHandler(CMOrderControl_Click);
		}
		
		#region IPostBackEventHandler Members
		
		/// <summary>
		/// Zpracuje volani postback.
		/// </summary>
		public void RaisePostBackEvent(string eventArgument)
		{
			// The comparison ignores case, and any other argument is ignored.
			if (eventArgument.ToLower() == "sendclick")
			{
				CMOrderControl_Click(this, null);
				return;
			}
		}
		#endregion
		
		void CMOrderControl_Click(object sender, EventArgs e)
		{
			try
			{
				// A failed anti-spam check throws, so it ends in the catch below with the generic
				// error message and nothing is saved.
				if (!StormCMSSystem.CheckAntiSpam(antiSpamInput, AntispamTimeout))
					throw new NotSupportedException();
				
				DObject order = Binder.NewObject("WM07_Order");
				// The number comes from the WM07_Number series. The formatted prefix is applied
				// and the result is zero-padded to orderNumberLength, so with length 4 the
				// sequence 7 becomes 0007.
				order["Number"].Value = Serie.GetNextSerieNumber("WM07_Order", "WM07_Number", Binder, StormCMSSystem.FormatTemplate(this, orderNumberPrefix, new string[0], new object[0]), "", orderNumberLength, false);
				order["ModuleKey"].Value = moduleKey;
				order["Date"].Value = DateTime.Now;
				
				// The order fields are filled from form controls whose ids start with "Order_".
				updateObject(order, "Order_");

				DObject productSlave = null;
				// pokud existuje id produktu (v url), zkusime najit prislusny produkt a nastavit, ho do objednavky
				if (internalProductId > -1)
				{
					productSlave = order.Slaves.NewObject("WM08_OrderProduct", "", true);
					productSlave["WM05_id"].Value = internalProductId;
					
					DObject product = Binder.GetObject("WM05_Catalog", internalProductId);
					productSlave["Code"].Value = product["Code"].Value;
					productSlave["Name"].Value = product["Name"].Value;
					// The quantity defaults to 1 and is replaced by the Order_Amount input when
					// one exists. The line total is PriceWithTax times Amount, so 250 × 3 gives
					// 750. The order's PriceTotal takes only this single line.
					productSlave["Amount"].Value = 1;
					Control ctrl = StormCMSSystem.FindControlFullRecursive(this, "Order_Amount");
					if (ctrl != null && ctrl is HtmlInputControl)
						productSlave["Amount"].Value = Convert.ToInt32(((HtmlInputControl)ctrl).Value);
					
					productSlave["Price"].Value = product["Price"].Value;
					productSlave["PriceWithTax"].Value = product["PriceWithTax"].Value;
					productSlave["TotalPrice"].Value = product["PriceWithTax"].AsDoubleN * productSlave["Amount"].AsDoubleN;
					
					order["PriceTotal"].Value = productSlave["TotalPrice"].Value;
				}
				
				StormCMSSystem.AddContact(order);
				
				// With SaveOrder false the order is never written, but the event, the mails and
				// the redirect still run. A failed save stops before any of those and shows the
				// binder message to the client.
				if (saveOrder && !order.Save())
				{
					StormCMSSystem.LogToSession("Chyba objednávky: " + order.Binder.GetLastMessage());
					StormCMSSystem.AddClientMessage(Page, order.Binder.GetLastMessage().Replace(Environment.NewLine, ""), "", this.MessageTimeout, "");
					return;
				}
				if (StormCMSSystem.Debug)
					StormSystem.LogMessage(LogType.Info, order.ToString("CMOrderControl: Vytvořena objednávka {Number}"), order.ToString());
				
				// The event is static, so its handlers run for orders from every CMOrderControl
				// instance, not only this one.
				if (OnOrderAfterSave != null)
					OnOrderAfterSave(this, new DObjectEventArgs(order));
				
				// An empty redirect returns to the original URL. Otherwise the address is
				// formatted with the order fields, so it can contain {Number}. The field itself is
				// overwritten with the result.
				if (redirectUrl == "")
					redirectUrl = UrlHelper.OriginalUrl;
				else
					redirectUrl = StormCMSSystem.FormatTemplate(this, redirectUrl, order, null, null);
				
				string mailMessage = getTemplateContent(null, adminMailTemplate, adminMailTemplateFile);
				
				// The admin mail goes out only when an address is set and a template is found. The
				// client mail goes to the order's Email field when sending is on and the template
				// is not empty.
				if (adminMailAddress != "" && mailMessage != null)
				{
					mailMessage = formatMailMessage(mailMessage, order);
		        	StormCMSSystem.SendMail(order.ToString(senderMailAddress), AdminMailAddress, StormCMSSystem.FormatTemplate(this, adminMailSubject, order, null), mailMessage, adminMailIsHtml, new string[]{}, true, (int)order.PrimaryKey);
				}
				
				mailMessage = getTemplateContent(null, clientMailTemplate, clientMailTemplateFile);
				
				if (sendClientMail && mailMessage != "")
				{
					mailMessage = formatMailMessage(mailMessage, order);
					StormCMSSystem.SendMail(order.ToString(senderMailAddress), order["Email"].AsStringN, StormCMSSystem.FormatTemplate(this, clientMailSubject, order, null), mailMessage, clientMailIsHtml, (int)order.PrimaryKey);
				}
                
                // With an alert message the redirect is handed to the client-side message. Only
                // without one does the server redirect directly.
                if (alertMessage != "")
					StormCMSSystem.AddClientMessage(Page, StormCMSSystem.FormatTemplate(this, alertMessage, order, null), "", this.MessageTimeout, redirectUrl);
				
				if (alertMessage == "" && redirectUrl != "")
					Response.Redirect(redirectUrl);
			}
			catch(Exception ex)
			{
				StormCMSSystem.LogToSession("Chyba objednávky: " + ex.Message + ex.StackTrace);
				StormCMSSystem.AddClientMessage(this.Page, "Nebylo možno zpracovat data. Zopakujte prosím akci.", "", MessageTimeout, "");
			}
		}
		
		/// <summary>
		/// Vrati default sablonu controlu.
		/// </summary>
		/// <param name="obj">Parent Data Record</param>
		/// <returns>Sablona.</returns>
		protected override string getDefaultTemplate(DObject obj)
		{
			return this.getDefaultResourceTemplate("OrderDemand.html");
		}
	}
}
