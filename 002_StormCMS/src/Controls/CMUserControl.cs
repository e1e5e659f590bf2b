/*
 * Shows an edit form for one SD21_User record and its WM16_Contact record, with group checkboxes
 * and Delete, Back and Save buttons. createControl resolves which user to show from the request or
 * UserId and checks rights. It then loads or creates the user and the contact, and fills the
 * template's placeholders with the buttons, the message area and the role checkboxes. Saving goes
 * through save_Click, reached either by the Save button or by a "SaveClick" postback via
 * RaisePostBackEvent. save_Click checks an optional old password and copies posted values into
 * both records. It then saves the user, the memberships and the contact in one transaction. Every
 * button ends by redirecting to urlBack, the referrer captured on the first request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Security.Cryptography;
using StormCMS.Modules;
using DynamicObjects;
using System.Net.Mail;
using StormCMS.Modules.Elements.Content;
using System.Reflection;
using System.ComponentModel;
using System.Web.SessionState;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace StormCMS.Controls
{
    [ViewState]
    public class CMUserControl : ModuleControl, IPostBackEventHandler
    {
        /// <summary>
        /// Id of a template input holding the current password. When set, saving requires the
        /// encrypted input to equal the stored Password value.
        /// </summary>
        public string OldPasswordInputId
        {
            get { return oldPasswordInputId; }
            set { oldPasswordInputId = value; }
        }

        /// <summary>
        /// When true, the delete and save buttons are not created, and save_Click skips all saving
        /// and only redirects.
        /// </summary>
        private bool readOnly = false;
        public bool ReadOnly
        {
            get { return readOnly; }
            set { readOnly = value; }
        }

        /// <summary>
        /// A non-empty request parameter with this name overrides UserId. It must be an integer, or
        /// Convert.ToInt32 throws.
        /// </summary>
        private string requestIdParamname = "userId";
        public string RequestIdParamname
        {
            get { return requestIdParamname; }
            set { requestIdParamname = value; }
        }

        /// <summary>
        /// -2 means no user is selected and nothing is rendered, -1 means a new user, and any other
        /// value is the primary key of an existing user.
        /// </summary>
        private int userId = -2;
        public int UserId
        {
            get { return userId; }
            set { userId = value; }
        }

        /// <summary>
        /// Semicolon-separated groups whose members may create new users. Empty entries are
        /// skipped, so the default names two groups.
        /// </summary>
        private string allowNewUserFor = "Administrators;Managers;";
        public string AllowNewUserFor
        {
            get { return allowNewUserFor; }
            set { allowNewUserFor = value; }
        }

        /// <summary>
        /// createButtons sets this to the UniqueID of the last button it adds: Save when editable,
        /// otherwise Back. OnLoad applies it only when it is non-empty.
        /// </summary>
        private string defaultButton = "";

        /// <summary>
        /// It is assigned only on the first, non-postback request in OnLoad, and every button
        /// handler redirects to it. On postbacks it must therefore come back from stored view
        /// state.
        /// </summary>
        [ViewStateField]
        private string urlBack = "";


        /// <summary>
        /// save_Click writes its error or success message into this element.
        /// </summary>
        private HtmlGenericControl infoControl;
        private string oldPasswordInputId = "";

        /// <summary>
        /// The default module key is "user". createControl reads it again when it creates a
        /// contact.
        /// </summary>
        public CMUserControl()
        {
            ModuleKey = "user";
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (defaultButton != "")
                Page.Form.DefaultButton = defaultButton;
            if (!Page.IsPostBack && Page.Request.UrlReferrer != null)
            {
                urlBack = Page.Request.UrlReferrer.ToString();
            }
        }

        /// <summary>
        /// Users whose language is not "cz" first get a language-specific User.html, taken from
        /// disk or else from the embedded resources, and that result is returned even if empty. Any
        /// exception on that path, like "cz" users or no logged user, falls through to the generic
        /// User.html. A failure there leaves an empty template.
        /// </summary>
        protected override string getDefaultTemplate(DObject obj)
        {
            string defTemplateBody = "";
            if (StormCMSSystem.LoggedUser != null && StormCMSSystem.LoggedUser.Language != "cz")
            {
                try
                {
                    string filename = Page.MapPath(String.Format("~/AdminTemplates/{0}/User.html", StormCMSSystem.LoggedUser.Language));
                    if (System.IO.File.Exists(filename))
                    {
                        defTemplateBody = System.IO.File.ReadAllText(filename);
                    }
                    else
                    {
                        defTemplateBody = StormCMSSystem.GetResource(typeof(CMSResources), String.Format("StormCMS.AdminTemplates.{0}.User.html", StormCMSSystem.LoggedUser.Language));
                    }
                    return defTemplateBody;                    
                }
                catch { /* resource není definován */ }
            }
            try
            {
                string filename = Page.MapPath("~/AdminTemplates/User.html");
                if (System.IO.File.Exists(filename))
                {
                    defTemplateBody = System.IO.File.ReadAllText(filename);
                }
                else
                {
                    defTemplateBody = StormCMSSystem.GetResource(typeof(CMSResources), "StormCMS.AdminTemplates.User.html");
                }
            }
            catch
            {
                 /* resources are not enabled */
            }
            return defTemplateBody;
        }

        protected override void createControl()
        {
            if (StormCMSSystem.LoggedUser == null)
            {
                return;
            }
            if (!String.IsNullOrEmpty(Request[requestIdParamname]))
                userId = Convert.ToInt32(Request[requestIdParamname]);
            // With no user id from the request or the property, the control renders nothing.
            if (userId == -2)
                return;
            if (userId == -1)
            {
                if (StormCMSSystem.LoggedUser == null)
                {
                    return;
                }
                bool hasRights = false;
                // Creating a user requires membership in at least one listed group. The first
                // match is enough.
                foreach (string g in allowNewUserFor.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                {
                    if (StormCMSSystem.LoggedUser.IsInGroup(g, true))
                    {
                        hasRights = true;
                        break;
                    }
                }
                if (!hasRights)
                {
                    Controls.Add(new LiteralControl("<div class=\"new-user-not-allowed\">Nemáte právo přidávat nového uživatele</div>"));
                    return;
                }
            }

            // The optional NewValues request parameter pre-fills fields by name, on a new user and
            // on a newly created contact. Keys that match no field are ignored.
            Dictionary<string, string> newValues = StringHelper.SplitDictionary(Request["NewValues"] ?? "");

            obj = null;
            if (userId == -1)
            {
                obj = Binder.NewObject("SD21_User");
                foreach (DFieldDefinition field in obj.Definition.Fields.Values)
                {
                    if (newValues.ContainsKey(field.Name))
                    {
                        obj[field.Name].Value = newValues[field.Name];
                    }
                }
            }
            else
            {
                obj = Binder.GetObject("SD21_User", userId);
                // Users may always edit their own record, but editing anyone else requires editor
                // rights on that record for this module key.
                if (obj != null && userId != Convert.ToInt32(StormCMSSystem.LoggedUser.PrimaryKey) && !StormCMSSystem.HasEditorRights(obj, obj.Name, moduleKey))
                {
                    obj = null;
                    Controls.Add(new LiteralControl("<div class=\"user-not-allowed\">Nemáte právo upravovat tohoto uživatele</div>"));
                    return;
                }
            }
            if (obj == null)
            {
                Controls.Add(new LiteralControl("<div class=\"object-not-found\">Objekt uživatele nenalezen</div>"));
                return;
            }
            // The contact is the first WM16_Contact linked by SD21_id, or a new unsaved one tied
            // to this user. Any exception leaves contact null, so the form renders without it and
            // saving skips it.
            contact = null;
            try
            {
                ISelect select = Binder["WM16_Contact"].Where("WM16_SD21_id={0}", obj.PrimaryKey);
                if (select.Objects.Count > 0)
                {
                    contact = select.Objects[0];
                }
                else
                {
                    contact = Binder.NewObject("WM16_Contact");
                    if (String.IsNullOrEmpty(moduleKey))
                    {
                        contact["ModuleKey"].Value = "users";
                    }
                    else
                    {
                        contact["ModuleKey"].Value = ModuleKey;
                    }
                    contact["SD21_id"].Value = obj.PrimaryKey;
                    foreach (DFieldDefinition field in contact.Definition.Fields.Values)
                    {
                        if (newValues.ContainsKey(field.Name))
                        {
                            contact[field.Name].Value = newValues[field.Name];
                        }
                    }
                }
            }
            catch
            {
                contact = null;
            }

            // Template keys become server placeholders that are filled below. EditInfo and Error
            // map to the same placeholder id. OnSave and OnSendClick both post "SaveClick", which
            // RaisePostBackEvent routes to save_Click.
            Dictionary<string, object> keys = new Dictionary<string, object>();
            keys.Add("EditButtons", "<asp:PlaceHolder id=\"editButtons_SD21_User\" runat=\"server\" />");
            keys.Add("EditInfo", "<asp:PlaceHolder id=\"editError_SD21_User\" runat=\"server\" />");
            keys.Add("EditRoles", "<asp:PlaceHolder id=\"editRoles_SD21_User\" runat=\"server\" />");
            keys.Add("Error", "<asp:PlaceHolder id=\"editError_SD21_User\" runat=\"server\" />");
            keys.Add("OnSave", this.Page.ClientScript.GetPostBackEventReference(this, "SaveClick"));
            keys.Add("OnSendClick", this.Page.ClientScript.GetPostBackEventReference(this, "SaveClick"));
            Control detail = createTemplateControl(getTemplate(obj), keys, obj, contact);
            // The message element is always created, so save_Click can write to it. It appears on
            // the page only if the template has the error placeholder.
            infoControl = new HtmlGenericControl("div");
            if (detail != null)
            {
                Controls.Add(detail);

                Control editRoles = StormCMSSystem.FindControlFullRecursive(detail, "editRoles_SD21_User");

                if (editRoles != null)
                {
                    editRoles.Controls.Add(new LiteralControl("<ul class=\"ul-user-roles\">"));
                    // A group is listed only if the logged user is an administrator or a member of
                    // that group. Its checkbox id follows checkRole_{id}, and save_Click finds it
                    // again by the same pattern.
                    foreach (DObject g in Binder["SD21_User"].Where("SD21_IsGroup=1").Objects)
                    {
                        if (StormCMSSystem.LoggedUser.IsInGroup("Administrators", false) || StormCMSSystem.LoggedUser.IsInGroup(g["UserName"].AsStringN, false))
                        {
                            bool hasGroup = false;
                            foreach (DObject membership in obj.Slaves["SD22_Membership", "SD22_SD21_id"])
                            {
                                if (membership["SD21_Group"].AsInt32Null_1 == (int)g.PrimaryKey)
                                {
                                    hasGroup = true;
                                    break;
                                }
                            }
                            editRoles.Controls.Add(new LiteralControl("<li>"));
                            CheckBox cb = new CheckBox();
                            cb.Checked = hasGroup;
                            cb.ID = g.ToString("checkRole_{id}");
                            editRoles.Controls.Add(cb);
                            editRoles.Controls.Add(new LiteralControl(g.ToString("{FullName}</li>")));
                        }
                    }
                    editRoles.Controls.Add(new LiteralControl("</ul>"));

                    foreach (DObject membership in obj.Slaves["SD22_Membership", "SD22_SD21_id"])
                    {
                        DObject group = membership["SD21_Group"].LinkObject;
                    }
                }
                Control infoControlParent = StormCMSSystem.FindControlFullRecursive(detail, "editError_SD21_User");
                if (infoControlParent != null)
                {
                    infoControlParent.Controls.Add(infoControl);
                }
                Control buttonControl = StormCMSSystem.FindControlFullRecursive(detail, "editButtons_SD21_User");
                if (buttonControl != null)
                {
                    createButtons(buttonControl);
                }
            }
        }

        /// <summary>
        /// Buttons are added in the order delete, back, save. The delete button asks for
        /// confirmation on the client before posting.
        /// </summary>
        private void createButtons(Control parent)
        {
            Button button;
            if (!readOnly)
            {
                button = new Button();
                button.CssClass = "dobjectDetailButton_delete";
                button.ID = "dobjectDetail_SD21_User_Button_delete";
                button.Text = CMSHelper.GetAdminDictionary("admin_detail_delete");
                button.Click += new EventHandler(delete_Click);
                button.OnClientClick = "if (!confirm('Opravdu chcete smazat uživatele?')) return false;";
                parent.Controls.Add(button);
                StormCMSSystem.AddButtonConfirm(button, String.Format(CMSHelper.GetAdminDictionary("admin_detail_realy_delete"), "User"));
            }
            button = new Button();
            button.Text = CMSHelper.GetAdminDictionary("admin_detail_back");
            button.ID = "dobjectDetail_SD21_User_Button_back";
            button.CssClass = "dobjectDetailButton_back";
            button.Click += new EventHandler(back_Click);
            parent.Controls.Add(button);
            defaultButton = button.UniqueID;

            if (!readOnly)
            {
                button = new Button();
                button.Text = CMSHelper.GetAdminDictionary("admin_detail_save");
                button.ID = "dobjectDetail_SD21_User_Button_save";
                button.CssClass = "dobjectDetailButton_save";
                button.Click += new EventHandler(save_Click);
                parent.Controls.Add(button);
                defaultButton = button.UniqueID;
            }
        }

        public void RaisePostBackEvent(string eventArgument)
        {
            // The comparison ignores case, so any casing of "saveclick" triggers a save.
            if (eventArgument.ToLower() == "saveclick")
            {
                save_Click(this, null);
            }
        }

        private void save_Click(object sender, EventArgs e)
        {
            if (!readOnly)
            {
                Control ctrl;

                // Kontrola hesla pokud je vyžadována
                string oldPass = "";
                // If the configured control is not found, the old password stays empty and is
                // still encrypted and compared.
                if (!String.IsNullOrEmpty(oldPasswordInputId))
                {
                    ctrl = StormCMSSystem.FindControlRecursive(this, oldPasswordInputId);
                    if (ctrl != null)
                    {
                        if (ctrl is HtmlInputControl)
                        {
                            oldPass = ((HtmlInputControl)ctrl).Value;
                        }
                        if (ctrl is TextBox)
                        {
                            oldPass = ((TextBox)ctrl).Text;
                        }
                    }
                    if (GlobalLib.SecurityCrypt.EncryptText(oldPass) != obj["Password"].AsStringN)
                    {
                        infoControl.Style["visibility"] = "visible";
                        infoControl.Attributes["class"] = "detail-error";
                        infoControl.InnerHtml = "<div class=\"detail-error-obsah\">Chybně zadané heslo</div>";
                        return;
                    }
                }
                string error = "";
                // Posted values are copied into the user first. A validation error stops the save
                // before anything is written, and the message stays on the page.
                if (!DObjectDetail.UpdateObject(this, obj, ref error))
                {
                    infoControl.Style["visibility"] = "visible";
                    infoControl.Attributes["class"] = "detail-error";
                    infoControl.InnerHtml = "<div class=\"detail-error-obsah\">" + error + "</div>";
                    return;
                }
                // Group records have no contact, so their contact is neither updated nor saved.
                if (!obj["IsGroup"].AsBoolNullFalse)
                {
                    if (contact != null)
                    {
                        if (!DObjectDetail.UpdateObject(this, contact, ref error))
                        {
                            infoControl.Style["visibility"] = "visible";
                            infoControl.Attributes["class"] = "detail-error";
                            infoControl.InnerHtml = "<div class=\"detail-error-obsah\">" + error + "</div>";
                            return;
                        }
                    }
                }
                // The user, the membership changes and the contact are written in one transaction.
                // Any exception rolls all of them back and shows the exception message.
                object transaction = null;
                try
                {
                    transaction = Binder.BeginTransaction();
                    if (obj.Changed)
                    {
                        obj.Save();
                    }
                    // Memberships are synced only for groups whose checkbox exists on the page. A
                    // checked box without a membership creates one, and an unchecked box deletes
                    // the existing one. Groups the user was not shown are left as they are.
                    foreach (DObject g in Binder["SD21_User"].Where("SD21_IsGroup=1").Objects)
                    {
                        ctrl = StormCMSSystem.FindControlFullRecursive(this, g.ToString("checkRole_{id}"));
                        if (ctrl != null)
                        {
                            bool isChecked = false;
                            if (ctrl is HtmlInputCheckBox)
                            {
                                isChecked = ((HtmlInputCheckBox)ctrl).Checked;
                            }
                            if (ctrl is CheckBox)
                            {
                                isChecked = ((CheckBox)ctrl).Checked;
                            }

                            ISelect select = Binder["SD22_Membership"].Where("SD22_SD21_id={0} AND SD22_SD21_Group={1}", obj.PrimaryKey, g.PrimaryKey);
                            if (select.Objects.Count > 0)
                            {
                                if (!isChecked) { select.Objects[0].Delete(); }
                            }
                            else
                            {
                                if (isChecked)
                                {
                                    DObject membership = Binder.NewObject("SD22_Membership");
                                    membership["SD21_id"].Value = obj.PrimaryKey;
                                    membership["SD21_Group"].Value = g.PrimaryKey;
                                    membership.Save();
                                }
                            }
                        }
                    }
                    if (!obj["IsGroup"].AsBoolNullFalse && contact != null && contact.Changed)
                    {
                        contact.Save();
                    }
                    Binder.CommitTransaction(transaction);
                }
                catch (Exception ex)
                {
                    Binder.RollBackTransaction(transaction);
                    infoControl.Style["visibility"] = "visible";
                    infoControl.Attributes["class"] = "dobjectDetailError";
                    infoControl.InnerHtml = "<div class=\"detail-error-obsah\">" + ex.Message + "</div>";
                    return;
                }

                infoControl.Style["visibility"] = "visible";
                infoControl.Attributes["class"] = "dobjectDetailInfo";
                infoControl.InnerHtml = "Změny uloženy";
            }
            // Every non-error path ends here, including readOnly. The redirect passes true, so the
            // request ends.
            Page.Response.Redirect(urlBack, true);
        }

        private void back_Click(object sender, EventArgs e)
        {
            Page.Response.Redirect(urlBack, true);
        }

        /// <summary>
        /// Deletes the user loaded by createControl, if any, then returns to urlBack.
        /// </summary>
        private void delete_Click(object sender, EventArgs e)
        {
            if (obj != null)
            {
                obj.Delete();
            }
            Page.Response.Redirect(urlBack, true);
        }

        /// <summary>
        /// createControl sets both fields, and the save and delete handlers read them. On a
        /// postback, createControl must run before those handlers fire.
        /// </summary>
        private DObject obj;
        private DObject contact;
    }
}
