/*
 * Shows an edit form for an existing user, chosen by UserId, and the first WM16 contact linked to
 * that user. createControl loads both and renders them through the registration template, with a
 * postback reference for "OnSaveClick". Any postback encrypts and stores a newly entered password,
 * copies the "Edit_" form values into the user and the contact and saves both. It then shows
 * AlertMessage or redirects.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using DynamicObjects;
using System.Web;

namespace StormCMS.Controls
{
    ///<summary> A container that holds modules</summary>
    public class CMUserProfileControl : CMRegistrationControl
    {
        #region --- Atribuces

        private int userId = -1;
        public int UserId
        {
            get { return userId; }
            set { userId = value; }
        }

        DObject user, contact;
        HtmlInputHidden antiSpamInput;        

        public CMUserProfileControl()
        {
            // The base AntispamTimeout is set to 0 for this form.
            AntispamTimeout = 0;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);            
        }
                
        protected override void createControl()
        {
            string js = "";            

            // Look up for user
            if (userId > -1)
            {
                user = Binder.GetObject("SD21_User", userId);
            }
            
            if (user != null)
            {                
                // A contact is looked up only for a loaded user, and only the first match is used.
                ISelect sel = Binder["WM16_Contact"].Where("WM16_SD21_id={0}", userId);
                if (sel.Objects.Count > 0)
                {
                    contact = sel.Objects[0];
                }                
            }

            string itemTemplate = getTemplate(user);
            // The template receives the base error text as "Error", a postback reference named
            // "OnSendClick" whose argument is "OnSaveClick", and the contact.
            Dictionary<string, object> formats = createFormats(ref js, ref itemTemplate,
                new string[] { "Error", "OnSendClick", "contact" },
                new object[]{ error, Page.ClientScript.GetPostBackEventReference(this, "OnSaveClick"), contact }, user
                
            );
                       
            Control formControl = createTemplateControl(itemTemplate, formats,
                new DObject[] { user, contact });


            Controls.Add(formControl);            
        }

        /// <summary>
        /// The event argument is not checked, so every postback to this control saves. Without a
        /// loaded user nothing happens.
        /// </summary>
        public override void RaisePostBackEvent(string eventArgument)
        {
            if (user == null) return;

            // Set password
            string password = getFormValue("Edit_Password");
            // An empty password field leaves the stored password unchanged.
            if (!string.IsNullOrEmpty(password))
            {
                user["Password"].Value = GlobalLib.SecurityCrypt.EncryptText(password);
            }
            
            string message = "";
            // The message from UpdateObject is not checked, and both objects are saved regardless
            // of it.
            DObjectDetail.UpdateObject(this, user, ref message, new string[] { "Edit_" });
            if (contact != null) DObjectDetail.UpdateObject(this, contact, ref message, new string[] { "Edit_" });
            user.Save();
            if (contact != null) contact.Save();            

            string url = "";
                        
            if (error == "" && RedirectUrl != "")
            {
                url = RedirectUrl;
            }
            // The current page is used when there is an error or no RedirectUrl.
            if (url == "") url = Request.Url.ToString();


            // Create Email body
            url = formatTemplate(url, contact, null, null);

            // With AlertMessage set, the message is formatted against the user and shown on the
            // client with the URL as its target, and no server redirect happens.
            if (AlertMessage != "")
            {                
                StormCMSSystem.AddClientMessage(Page, StormCMSSystem.FormatTemplate(this, AlertMessage, user, null), "", MessageTimeout, url);
                return;
            }

            // Success - redirect
            Response.Redirect(url, false);
        }

        #endregion
    }
}
