/*
 * Shows an editable form for one dynamic object and, on submit, stores it and sends notification
 * mails. createControl finds the object through the URL parameter, then ObjectId, and creates a
 * new one only when CreateObject is set. It then builds the template, adds the anti-spam field and
 * connects both the Order_SubmitButton click and the SendClick postback to Save. Save checks the
 * anti-spam field, copies defaults and posted values into the object, runs OnBeforeSave, saves the
 * object and the listed controls, then posts the client message, sends the admin and client mails
 * and redirects.
 */
using System;
using System.Collections.Generic;
using DynamicObjects;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using System.Web.UI.HtmlControls;
using StormCMS.Modules;
using System.Web.Services;

namespace StormCMS.Controls
{
    //Ovladac zachyti parametry z adresy a donacte objekt, ktery je pripraven k editaci
    [ViewState]
    public class CMNewObjectControl : ModuleControl, IPostBackEventHandler
    {

        private LiteralControl scriptControl;

        /// <summary>
        /// ViewState key for the primary key stored on the first request; OnLoad writes it back
        /// into obj["id"] on each postback.
        /// </summary>
        private const string VIEWSTATE_ID = "VIEWSTATE_ID";

        /// <summary>
        /// Shown to the client after a successful save. While it is non-empty, the redirect URL is
        /// passed along with the message and Save does not call Response.Redirect itself.
        /// </summary>
        string alertMessage = "Vaše objednávka byla zpracována.";

        string adminMailAddress = "";
        string senderMailAddress = "";
        bool sendClientMail = true;
        string adminMailSubject;
        bool adminMailIsHtml;
        string adminMailTemplateFile = "";
        string adminMailTemplate = "";
        string clientMailSubject;
        bool clientMailIsHtml;
        string clientMailTemplateFile = "";
        string clientMailTemplate = "";

        string orderNumberPrefix = "";
        int orderNumberLength = 4;
        string mailItemTemplate = "";

        bool saveObject = true;
        string objectName = "";
        /// <summary>
        /// -1 means no id was given, so createControl does not look the object up by id.
        /// </summary>
        private int objectId = -1;

        private string requestIdName = "id";

        /// <summary>
        /// Semicolon-separated name=value pairs. Only the first '=' splits a pair, so "Note=a=b"
        /// gives Note the value "a=b".
        /// </summary>
        private string defaultValues = "";

        private string saveControlsIds = "";

        private HtmlInputHidden antiSpamInput;

        private bool createObject = false;

        private HtmlInputHidden idInput;
        /// <summary>
        /// The object being edited; it is shared by createControl, OnLoad, Save and AjaxSave.
        /// </summary>
        protected DObject obj;

        #region Properties

        /// <summary>
        /// Id ukládaného objektu
        /// </summary>
        public int ObjectId
        {
            get { return objectId; }
            set { objectId = value; }
        }

        /// <summary>
        /// Id ovladačů jejich DObjekty chceme uložit při uložení tohoto ovladače
        /// </summary>
        public string SaveControlsIds
        {
            get { return saveControlsIds; }
            set { saveControlsIds = value; }
        }

        public string DefaultValues
        {
            get { return defaultValues; }
            set { defaultValues = value; }
        }

        public bool CreateObject
        {
            get { return createObject; }
            set { createObject = value; }
        }

        /// <summary>
        /// Parses the productId request parameter and returns -1 when it is missing or empty.
        /// Convert.ToInt32 throws when the value is not a number.
        /// </summary>
        protected int productId
        {
            get
            {
                if (Page.Request["productId"] != null && Page.Request["productId"] != "")
                    return Convert.ToInt32(Page.Request["productId"]);
                else
                    return -1;
            }
        }

        /// <summary>
        /// Nazev parametru z ulr, kde bude id ukladaneho objektu
        /// </summary>
        public string RequestIdName
        {
            get { return requestIdName; }
            set { requestIdName = value; }
        }

        /// <summary>
        /// Objetname
        /// </summary>
        public string ObjectName
        {
            get { return objectName; }
            set { objectName = value; }
        }

        /// <summary>
        /// Insert or update
        /// </summary>
        public bool SaveObject
        {
            get { return saveObject; }
            set { saveObject = value; }
        }

        /// <summary>
        /// Delka cisla objednavky
        /// </summary>
        public int OrderNumberLength
        {
            get { return orderNumberLength; }
            set { orderNumberLength = value; }
        }

        /// <summary>
        /// Prefix objednavky
        /// </summary>
        public string OrderNumberPrefix
        {
            get { return orderNumberPrefix; }
            set { orderNumberPrefix = value; }
        }

        /// <summary>
        /// Vlastni zprava pro klienta
        /// </summary>
        public string AlertMessage
        {
            get { return alertMessage; }
            set { alertMessage = value; }
        }

        /// <summary>
        /// Jedna se o HTML zpravu?
        /// </summary>
        public bool AdminMailIsHtml
        {
            get { return adminMailIsHtml; }
            set { adminMailIsHtml = value; }
        }

        /// <summary>
        /// Jedna se o HTML zpravu?
        /// </summary>
        public bool ClientMailIsHtml
        {
            get { return clientMailIsHtml; }
            set { clientMailIsHtml = value; }
        }

        /// <summary>
        /// Adresa prijemce pro admin maily
        /// </summary>
        public string AdminMailAddress
        {
            get { return adminMailAddress; }
            set { adminMailAddress = value; }
        }

        /// <summary>
        /// Adresa odesilatle maily. Pokud je prazdne pouzijí se defaultni z config souboru (system.net->from razeni)
        /// </summary>
        public string SenderMailAddress
        {
            get { return senderMailAddress; }
            set { senderMailAddress = value; }
        }

        /// <summary>
        /// Posilat mail i klientovi?
        /// </summary>
        public bool SendClientMail
        {
            get { return sendClientMail; }
            set { sendClientMail = value; }
        }

        /// <summary>
        /// Sablona mailu pro admin mail
        /// </summary>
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

        /// <summary>
        /// Sablona mailu pro client mail
        /// </summary>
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

        public event DObjectEvent OnBeforeSave;

        #endregion

        /// <summary>
        /// Both mail subjects start from the SMTP default subject setting. The Edit_ prefix set
        /// here must match the prefix that Save passes to updateObject.
        /// </summary>
        public CMNewObjectControl()
            : base()
        {
            adminMailSubject = StormCMSSystem.Settings[CMSSettings.SettingsType.SMTPDefaultSubject];
            clientMailSubject = StormCMSSystem.Settings[CMSSettings.SettingsType.SMTPDefaultSubject];
            AntispamTimeout = 5;

            editorPrefix = "Edit_";
        }

        /// <summary>
        /// Supplies the text that replaces {Items} in plain mail templates; it returns an empty
        /// string unless a subclass overrides it.
        /// </summary>
        protected virtual string getItems(DObject obj)
        {
            return "";
        }

        /// <summary>
        /// A template that contains "!NVELOCITY", matched case-insensitively, is rendered by
        /// NVelocity with "sender" bound to this control and "obj" bound to the object. Any other
        /// template is formatted by obj.ToString after {Items} has been renamed to #Items#, and
        /// getItems then fills that marker.
        /// </summary>
        protected virtual string formatMailMessage(string msg, DObject obj)
        {
            if (msg.ToUpper().Contains("!NVELOCITY"))
            {
                return StormCMSSystem.FormatNVTemplate(msg, new string[] { "sender", "obj" }, new object[] { this, obj });
            }
            else
            {
                msg = msg.Replace("{Items}", "#Items#");

                msg = obj.ToString(msg);

                if (msg.Contains("#Items#"))
                {
                    msg = msg.Replace("#Items#", getItems(obj));
                }
                return msg;
            }
        }

        protected override string getDefaultTemplate(DObject obj)
        {
            return "";
        }

        protected override void createControl()
        {
            Control c;
            // The lookup order is the URL parameter named by RequestIdName, then ObjectId, then a
            // new object when CreateObject is set. If none of these applies, obj stays null and
            // the template is built without an object.
            if (obj == null && !string.IsNullOrEmpty(Request[requestIdName]))
            {
                obj = Binder.GetObject(objectName, Request[requestIdName]);
            }
            if (obj == null && objectId > -1)
            {
                obj = Binder.GetObject(objectName, objectId);
            }

            if (obj == null && createObject)
            {
                obj = Binder.NewObject(objectName);

                // ModuleKey is assigned only when the control has a module key and the object
                // definition has that field.
                if (!string.IsNullOrEmpty(moduleKey) && obj.Definition.FindField("ModuleKey") != null)
                {
                    obj["ModuleKey"].Value = moduleKey;
                }

                if (!string.IsNullOrEmpty(defaultValues))
                {
                    foreach (string defValue in defaultValues.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Every entry must contain '='. For example, "Status=New" gives eIndex 6,
                        // so the field Status gets the value "New". Without '=' the index is -1
                        // and Substring throws.
                        int eIndex = defValue.IndexOf("=");
                        obj[defValue.Substring(0, eIndex)].Value = defValue.Substring(eIndex + 1);
                    }
                }
            }

            string itemsId = "";
            // Both template placeholders post back the same "SendClick" argument, so either of
            // them reaches RaisePostBackEvent and Save.
            c = createMainTemplateControl(obj, ref itemsId,
                    new string[] { "OnSendClick", "OnSave" },
                    new object[] { Page.ClientScript.GetPostBackEventReference(this, "SendClick"), Page.ClientScript.GetPostBackEventReference(this, "SendClick") }
                );
            this.Controls.Add(c);

            // The returned field is kept so OnLoad can refresh it and Save can check it against
            // AntispamTimeout.
            antiSpamInput = StormCMSSystem.AddAntiSpam(this);

            // A Button with this id inside the template saves through a normal click, in addition
            // to the postback script.
            c = this.FindControl("Order_SubmitButton");
            if (c != null && c is Button)
            {
                ((Button)c).Click += new EventHandler(CMSaveControl_Click);
            }

            // The key is stored only on the first request. Later postbacks rely on OnLoad to put
            // it back into the object.
            if (!Page.IsPostBack)
            {
                if (obj != null && obj.PrimaryKey != null)
                    ViewState[VIEWSTATE_ID] = obj.PrimaryKey;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Writing the stored key back keeps the postback working on the same record rather
            // than on a new one.
            if (obj != null && ViewState[VIEWSTATE_ID] != null)
            {
                obj["id"].Value = ViewState[VIEWSTATE_ID];
            }

            StormCMSSystem.UpdateAntiSpam(antiSpamInput);
        }

        public void RaisePostBackEvent(string eventArgument)
        {
            // The argument is compared case-insensitively. Any other argument is ignored.
            if (eventArgument.ToLower() == "sendclick".ToLower())
            {
                CMSaveControl_Click(this, null);
                return;
            }
        }

        /// <summary>
        /// With no handler attached this returns true. When a handler sets Cancel, the handler's
        /// Message is returned through msg and the save stops.
        /// </summary>
        protected virtual bool beforeSave(DObject obj, ref string msg)
        {
            if (OnBeforeSave != null)
            {
                DObjectEventArgs dEvents = new DObjectEventArgs(obj);
                OnBeforeSave(this, dEvents);
                if (dEvents.Cancel)
                {
                    msg = dEvents.Message;
                    return false;
                }
            }
            return true;
        }

        void CMSaveControl_Click(object sender, EventArgs e)
        {
            string msg = "";
            Save(ref msg);
        }

        /// <summary>
        /// The result and msg report success or failure, and every failure is also shown to the
        /// client through AddClientMessage.
        /// </summary>
        public override bool Save(ref string msg)
        {
            try
            {
                // A failed check throws so that the general catch below reports it the same way as
                // any other error.
                if (!StormCMSSystem.CheckAntiSpam(antiSpamInput, AntispamTimeout))
                    throw new NotSupportedException();

                // Falls back to the request parameter when createControl left obj null. Without an
                // id a new object is created, whatever CreateObject is set to.
                if (obj == null)
                {
                    if (string.IsNullOrEmpty(Request[requestIdName]))
                        obj = Binder.NewObject(objectName);
                    else
                        obj = Binder.GetObject(objectName, Request[requestIdName]);
                }

                if (obj != null)
                {
                    // Unlike createControl, this assigns moduleKey even when it is empty.
                    if (obj.Definition.FindField("ModuleKey") != null)
                    {
                        obj["ModuleKey"].Value = moduleKey;                        
                    }

                    if (!string.IsNullOrEmpty(defaultValues))
                    {
                        foreach (string defValue in defaultValues.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                        {
                            int eIndex = defValue.IndexOf("=");
                            obj[defValue.Substring(0, eIndex)].Value = defValue.Substring(eIndex + 1);
                        }
                    }

                    // Defaults are written before the posted editor values are read through the
                    // Edit_ prefix.
                    updateObject(obj, "Edit_");

                    //Vlastni udalost
                    if (!beforeSave(obj, ref msg))
                    {
                        StormCMSSystem.AddClientMessage(Page, msg, "", this.MessageTimeout, "");
                        return false;
                    }

                    // Runs before the save and also when SaveObject is false.
                    StormCMSSystem.AddContact(obj);

                    if (saveObject)
                    {
                        // A failed save is logged to the session with the binder's last message,
                        // and the same message is shown to the client.
                        if (!obj.Save())
                        {
                            StormCMSSystem.LogToSession(string.Format("Chyba uložení '{0}' : '{1}'", obj.Name, obj.Binder.GetLastMessage()));
                            StormCMSSystem.AddClientMessage(this.Page, obj.Binder.GetLastMessage(), "", MessageTimeout, "");
                            return false;
                        }

                        // Ids are looked up recursively, and only ModuleControl instances are
                        // saved. Missing ids are skipped. The first failure stops the loop after
                        // this object has already been saved.
                        foreach (string i in saveControlsIds.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                        {
                            Control c = StormCMSSystem.FindControlRecursive(this, i);
                            if (c != null && c is ModuleControl)
                            {
                                if (!((ModuleControl)c).Save(ref msg))
                                {
                                    StormCMSSystem.AddClientMessage(Page, msg, "", MessageTimeout, "");
                                    return false;
                                }
                            }
                        }
                    }

                    string redirectUrl = RedirectUrl;

                    StormCMSSystem.GetCoolUrl(obj);
                    // An empty RedirectUrl redirects to the current request URL. Any other value
                    // is formatted as a template over the object first.
                    if (redirectUrl == "")
                    {
                        redirectUrl = Request.Url.ToString();
                    }
                    else
                    {
                        redirectUrl = StormCMSSystem.FormatTemplate(this, redirectUrl, obj, null);
                    }

                    if (alertMessage != "")
                    {
                        StormCMSSystem.AddClientMessage(Page, StormCMSSystem.FormatTemplate(this, alertMessage, obj, null), "", MessageTimeout, redirectUrl);
                    }

                    // The admin mail needs a non-null template from the inline text or the file,
                    // and a non-empty admin address. The object's primary key is passed to
                    // SendMail as an int.
                    msg = getTemplateContent(null, adminMailTemplate, adminMailTemplateFile);
                    if (adminMailAddress != "" && msg != null)
                    {
                        msg = formatMailMessage(msg, obj);
                        StormCMSSystem.SendMail(senderMailAddress, AdminMailAddress, StormCMSSystem.FormatTemplate(this, adminMailSubject, obj, null), msg, adminMailIsHtml, new string[0], true, (int)obj.PrimaryKey);
                    }

                    // The client mail goes to the object's Email field. It needs SendClientMail, a
                    // non-empty template and an Email field in the definition.
                    msg = getTemplateContent(null, clientMailTemplate, clientMailTemplateFile);
                    if (sendClientMail && msg != "" && obj.Definition.FindField("Email") != null)
                    {
                        msg = formatMailMessage(msg, obj);
                        StormCMSSystem.SendMail(senderMailAddress, obj["Email"].AsStringN, StormCMSSystem.FormatTemplate(this, clientMailSubject, obj, null), msg, clientMailIsHtml);
                    }

                    // Reached only when no alert is shown, because otherwise the redirect travels
                    // with the client message.
                    if (alertMessage == "" && redirectUrl != "")
                    {
                        Response.Redirect(redirectUrl);
                    }

                    ClearCache();
                }
                return true;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is logged and shown to the client, and its text is also
                // returned through msg.
                msg = ex.Message;
                StormCMSSystem.LogException(ex);
                StormCMSSystem.AddClientMessage(Page, "Nebylo možno zpracovat data. Zopakujte prosím akci. (Chyba: " + ex.Message + ")", "", MessageTimeout, "");
                return false;
            }
        }

        [Anthem.Method()]
        public string AjaxSave()
        {
            string msg = "";
            if (!Save(ref msg))
            {
                throw new Exception(msg);
            }
            ViewState.Remove("newObjectControlObjectId");
            return obj.PrimaryKey.ToString();
        }
    }
}
