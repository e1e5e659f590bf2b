using System;
using System.Web;
using System.Web.UI;
using System.Text.RegularExpressions;
using Anthem;
using Newtonsoft.Json.Linq;

using StormCMS;
using StormCMS.Controls;
using DynamicObjects;
using GlobalLib;
using System.Web.UI.HtmlControls;

namespace StormCMS.Controls
{
	/// <summary>
	/// Control implementujici registraci uzivatele.
	/// </summary>
	public class CMRegistrationControl : ModuleControl, IPostBackEventHandler
	{
		#region Attributes
		protected string error = "";
		
		private UserStore userStore;
		private string roles = "";
		
		private bool confirmUser = true;
		private string senderMailAddress = "";
		private string clientMailSubject = "Potvrzení registrace";
		private bool clientMailIsHtml;
		private bool sendClientMail = true;
		private string clientMailAddFiles ="";		
		
		private string adminMailAddress = "";
		private string adminMailSubject;
		private bool adminMailIsHtml;
		
		private string adminMailTemplateFile = "";
		private string adminMailTemplate = "";
		
		private string clientMailTemplate = "";
		private string clientMailTemplateFile = "";
		
		private bool usernameValid;
		
		private string alertMessage = "";
		private int passwordLength = 6;
		
		private bool generatePassword;
		private HtmlInputHidden antiSpamInput;
		#endregion
		
		#region Properties
		/// <summary>
		/// Seznam souboru prilozenych k mailu klienta.
		/// </summary>
		/// <remarks>Soubory jsou zadany oddelene strednikem ";"</remarks>
		public string ClientMailAddFiles
		{
			get
			{
				return clientMailAddFiles;
			}
			set
			{
				clientMailAddFiles = value;
			}
		}
		
		/// <summary>
		/// Predmet admin mailu.
		/// </summary>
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
		/// Priznak, zda admin zprava je ve formatu HTML.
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
		/// Adresa administratora.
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
		/// Jmeno souboru a adresaru sablony administratorskeho emailu.
		/// </summary>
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
		/// Sablona administratorskeho emailu.
		/// </summary>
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
		/// Delka hesla.
		/// </summary>
		public int PasswordLength
		{
			get
			{
				return passwordLength;
			}
			set
			{
				passwordLength = value;
			}
		}
		
		/// <summary>
		/// Priznak, zda se ma heslo generovat.
		/// </summary>
		public bool GeneratePassword
		{
			get
			{
				return generatePassword;
			}
			set
			{
				generatePassword = value;
			}
		}
		
		/// <summary>
		/// Priznak, zda se ma posilat mail klientovi s oznamenim, ze account je registrovan.
		/// </summary>
		/// <remarks>
		/// Mail je poslan pouze pokud je confirmUser true.
		/// </remarks>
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
		/// DataStore pouzity pri zpracovani udaju.
		/// </summary>
		public UserStore UserStore
		{
			get
			{
				return userStore;
			}
			set
			{
				userStore = value;
			}
		}
		
		/// <summary>
		/// Seznam roli, jejichz je uzivatel prirazen.
		/// </summary>
		/// <remarks>Role jsou zadany oddelene strednikem ";"</remarks>
		public string Roles
		{
			get
			{
				return roles;
			}
			set
			{
				roles = value;
			}
		}
		
		/// <summary>
		/// Priznak, zda je nutno nove zaregistrovaneho uzivatele schvalit administratorem.
		/// </summary>
		public bool ConfirmUser
		{
			get
			{
				return confirmUser;
			}
			set
			{
				confirmUser = value;
			}
		}
		
		/// <summary>
		/// Adresa administratora, ze ktere se posilaji systemove maily.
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
		/// predmet mailu klienta.
		/// </summary>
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
		/// Priznak, zda posta klientovi je ve formatu HTML.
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
		/// Sablona mailu klienta.
		/// </summary>
		[PersistenceMode(PersistenceMode.InnerProperty)]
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
		/// Jmeno souboru a adresare sablony mailu klienta.
		/// </summary>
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
		/// Obsah alertu, ktery se zobrazuje po registraci na strane klienta.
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
		#endregion Properties
		#region Methods
		
		/// <summary>
		/// Konstruktor.
		/// </summary>
		public CMRegistrationControl()
		{
			// Partial update and client callbacks are switched on so that the username check can
			// run without a full postback.
			AllowPartialUpdate = true;
			AllowClientCallBack = true;
			AntispamTimeout = 5;
		}
		#endregion Methods
		#region Overrides of Control
		
		/// <summary>
		/// OnInit
		/// </summary>
		/// <param name="e">EventArgs</param>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
		}

		/// <summary>
		/// OnLoad
		/// </summary>
		/// <remarks>
		/// Metoda je presunuta sem, aby se zajistilo jeji provolani i v partial updatu anthem.
		/// </remarks>
		/// <param name="e">EventArgs</param>
		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
			// The control is registered with Anthem so that the [Anthem.Method] checks below can
			// be called from the page.
			Anthem.Manager.Register(this);
		}
		
		/// <summary>
		/// Vrati defaultni sablonu controlu.
		/// </summary>
		/// <param name="obj">Parent Data Record</param>
		/// <returns>Sablona.</returns>
		protected override string getDefaultTemplate(DObject obj)
		{
			return this.getDefaultResourceTemplate("Registration.html");
		}

		#region AJAX

		/// <summary>
		/// Testuje, jestli je uzivatelske jmeno volne.
		/// </summary>
		/// <param name="username">Testovane uzivatele jmeno.</param>
		/// <returns>True, pokud je uzivatelske jmeno volne.</returns>
		[Anthem.Method]
		public bool CheckUserName(string username)
		{
			if (string.IsNullOrEmpty(username))
				return false;
			
			// Names containing any of < > ( ) [ ] @ & are refused before the database lookup. The
			// name counts as free only when no SD21_User row matches it through LIKE.
			if (Regex.IsMatch(username, @"[<>()\[\]@&]"))
				return false;
			
			return Binder["SD21_User"].Where("SD21_Username like {0}", username).Objects.Count == 0;
		}

		/// <summary>
		/// Testuje, jestli je mail platny a volny.
		/// </summary>
		/// <param name="email">Testovany email.</param>
		/// <param name="validOnly">Pokud je true, testuje se pouze platnost adresy.</param>
		/// <returns>True, pokud je mail volny a validni.</returns>
		[Anthem.Method]
		public bool CheckEmail(string email, bool validOnly)
		{
			if (string.IsNullOrEmpty(email))
				return false;
			
			if (!StormCMSSystem.CheckEmailValid(email))
				return false;
			
			if (validOnly)
				return true;
			
			// The address counts as taken only when a contact with it is already linked to a user.
			// Contacts without SD21_id do not block registration.
			foreach (DObject contact in StormCMSSystem.Binder["WM16_Contact"].Where("WM16_Email = {0}", email).Objects)
			{
				if (!contact["SD21_id"].IsNullOrDBNull)
					return false;
			}
			
			return true;
		}
		#endregion AJAX

		/// <summary>
		/// Vytvori instanci controlu.
		/// </summary>
		protected override void createControl()
		{
			if (IsPostBack)
			{
				// These checks only choose the error text shown in the form, and each failing
				// check overwrites the previous one, so the password message wins over the e-mail
				// message. Saving happens in RaisePostBackEvent, which repeats the checks.
				string userName = getFormValue("Edit_UserName");
				string password = getFormValue("Edit_Password");
				string email = getFormValue("Edit_Email");
				if (string.IsNullOrEmpty(userName))
					error = "Uživatelské jméno není platné.";
				else if (!CheckUserName(userName))
					error = "Uživatelské jméno je již obsazeno.";
				
				if (CheckEmail(email, true))
				{
					if (!CheckEmail(email, false))
					{
						error = "E-mail již je v systému registrován.";
					}
				}
				else
					error = "E-mail není platný.";
				
				if (string.IsNullOrEmpty(password) && !generatePassword)
					error = "Heslo není zadáno.";
			}
			
			string subItems = "";
			Control frm = createMainTemplateControl(null, ref subItems, new String[] { "Error", "OnSendClick"}, new object[] {error, Page.ClientScript.GetPostBackEventReference(this, "OnSaveClick") });
			Controls.Add(frm);
			antiSpamInput = StormCMSSystem.AddAntiSpam(frm);
		}
		
		#endregion Overrides of Control
		
		#region Event handlers
		/// <summary>
		/// Handler pro stisk tlacitka Save
		/// </summary>
		public virtual void RaisePostBackEvent(string eventArgument)
		{
			// Every postback argument leads to a save attempt. The anti-spam input is the one
			// created in createControl.
			if (!StormCMSSystem.CheckAntiSpam(antiSpamInput, AntispamTimeout))
			{
				StormCMSSystem.AddClientMessage(Page, "Nebylo možno zpracovat data. Zopakujte prosím akci.", "", MessageTimeout, "");
				return;
			}

			string userName = getFormValue("Edit_UserName");
			string password = getFormValue("Edit_Password");
			string email = getFormValue("Edit_Email");
			
			// Invalid input returns silently here. The error text is shown only through the form
			// rendered by createControl.
			if (!CheckUserName(userName) || !CheckEmail(email, false))
				return;
			
			// An empty password is generated only when GeneratePassword is on. Otherwise
			// registration stops here.
			if (string.IsNullOrEmpty(password))
			{
				if (generatePassword)
					password= SecurityCrypt.GetRandomPassword(6, false, true);
				else
					return;
			}
			
			DObject client = StormCMSSystem.AddContact(email, moduleKey, true);
			
			DObject user = Binder.NewObject("SD21_User");
			user["UserName"].Value = userName;
			// Only the encrypted text is stored. The plain password is not kept on the object.
			user["Password"].Value = SecurityCrypt.EncryptText(password);
			
			string msg = "";
			// The user and the contact are both filled from form controls whose ids start with
			// "Edit_".
			DObjectDetail.UpdateObject(this, user, ref msg, new string[] { "Edit_" });
			DObjectDetail.UpdateObject(this, client, ref msg, new string[] { "Edit_" });
			
			// FullName falls back to the contact name and then to the username.
			if (user["FullName"].AsStringN == "")
			{
				if (client["Name"].AsStringN != "")
					user["FullName"].Value = client["Name"].AsStringN;
				else
					user["FullName"].Value = userName;
			}
			
			// priznak na to, ze uzivatel je zatim neaktivni (po potvrzeni registrace se zpristupni)
			if (confirmUser)
				user["LoginDisabled"].Value = 1;
			
			// The user is saved first so its key exists for the contact link and the memberships
			// that follow.
			user.Save();
			
			client["ModuleKey"].Value = ModuleKey;
			client["SD21_id"].Value = user.PrimaryKey;
			client.Save();
			
			// prirazeni roli podle uzivatelskeho jmena skupiny v databazi
			foreach(string groupLogin in roles.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
			{
				// Each entry in Roles is the username of a group account. Names with no matching
				// account are skipped.
				ISelect groups = Binder["SD21_User"].Where("SD21_UserName={0}", groupLogin);
				if (groups.Objects.Count > 0)
				{
					DObject membership = Binder.NewObject("SD22_Membership");
					membership["SD21_Group"].Value = groups.Objects[0].PrimaryKey;
					membership["SD21_id"].Value = user.PrimaryKey;
					
					membership.Save();
				}
			}
			
			// The confirmation mail is sent only when confirmation is required. The template gets
			// the user plus "Email" and "contact".
			if (confirmUser && sendClientMail)
			{
				string[] files = clientMailAddFiles.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
				// Paths that do not exist as given are treated as virtual paths and mapped through
				// Server.MapPath, so "~/docs/terms.pdf" becomes a physical path.
				for(int i = 0; i < files.Length; i++)
					if (!System.IO.File.Exists(files[i]))
						files[i] = Server.MapPath(files[i]);
				
				msg = getTemplateContent(null, clientMailTemplate, clientMailTemplateFile);
				msg = formatTemplate(msg, user, new String[] { "Email", "contact"}, new object[] {email, client});
				StormCMSSystem.SendMail(senderMailAddress, email, StormCMSSystem.FormatTemplate(this, clientMailSubject, user, null), msg, clientMailIsHtml, files, true, (int)client.PrimaryKey);
			}
			
			msg = getTemplateContent(null, adminMailTemplate, adminMailTemplateFile);
			
			if (adminMailAddress != "" && msg != null) {
				StormCMSSystem.SendMail(senderMailAddress, AdminMailAddress, StormCMSSystem.FormatTemplate(this, adminMailSubject, user, null), 
				                    StormCMSSystem.FormatTemplate(this, msg, user, null), adminMailIsHtml, new string[]{}, true, (int)user.PrimaryKey);
			}
			
			
			string redirect = "";
			// A configured RedirectUrl is used only while no error is set. Otherwise the page
			// returns to the current URL. Either way the address is formatted with the contact
			// fields.
			if (error == "" && RedirectUrl != "")
				redirect = RedirectUrl;
			
			
			if (redirect == "")
				redirect = Request.Url.ToString();
			redirect = formatTemplate(redirect, client);
			
			if (alertMessage != "")
				StormCMSSystem.AddClientMessage(Page, StormCMSSystem.FormatTemplate(this, alertMessage, user, null), "", MessageTimeout, redirect);
			else
				Response.Redirect(redirect, false);
		}
		
		/// <summary>
		/// Client call back
		/// </summary>
		/// <returns>String s resultem</returns>
		/// <remarks>
		/// Testuje uzivatelske jmeno, vraci JSON a lze ho volat pomoci
		/// CallBack("WebControl.ClientID", "stage", callback);
		/// </remarks>
		/// <param name="argument">JSON retezec</param>
		protected override JObject ClientCallBack(JObject argument) {
			// Returns {"result": true} when the "username" value in the argument is free.
			return new JObject(new JProperty("result", CheckUserName((string)argument["username"])));
		}
		#endregion
	}
}
