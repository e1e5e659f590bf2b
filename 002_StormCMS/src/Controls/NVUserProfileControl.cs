/*
 * Renders the logged-in user's profile through the control's template and handles a password
 * change on postback. On the "OnSave" argument it reads the posted old and new passwords and
 * compares the encrypted old one with the stored value. If they match and the new password is not
 * empty, it stores and saves the encrypted new one. The messages, the user object and the "OnSave"
 * postback reference go to the template; no list selection is made.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Net.Mail;
using DynamicObjects;

using StormCMS;
using EvnoTia;

namespace StormCMS.Controls
{
    public class NVUserProfileControl : NVControl
    {

        protected override void createControl()
        {
            // With no logged-in user nothing is added, so the control renders empty.
            if (StormSystem.LoggedUser == null) return;
            string templateData = getTemplate();

            string errorMessage = "";
            string infoMessage = "";
            Dictionary<string, object> profileFormats = new Dictionary<string, object>();
            
            if (this.IsPostBack)
            {
                // Uppercased so that the "OnSave" reference created below compares equal to
                // "ONSAVE".
                String currArg = Request.Form["__EVENTARGUMENT"].ToUpper();

                if (currArg == "ONSAVE")
                {
                    string oldPassword = "";
                    string newPassword = "";

                    // Fields are matched by suffix because editor names carry a prefix; if several
                    // keys match, the last one read wins.
                    foreach (String key in Request.Form.AllKeys)
                    {
                        
                        if (key.EndsWith("Edit_Password"))
                        {
                            newPassword = Request.Form[key];
                        }
                        if (key.EndsWith("Edit_OldPassword"))
                        {
                            oldPassword = Request.Form[key];
                        }
                    }

                    // kontorla hesla
                    if (GlobalLib.SecurityCrypt.EncryptText(oldPassword) != StormSystem.LoggedUser.UserObject["Password"].AsStringN)
                    {
                        // The checks run in order: a wrong old password first, then an empty new
                        // password, and only then the save.
                        errorMessage = "Neplatné původní heslo";
                    }
                    else if (newPassword == "")
                    {
                        errorMessage = "Nové heslo nesmí být prázdné";
                    }
                    else
                    {
                        
                        // A failing save is shown as an error message instead of propagating.
                        try
                        {
                            StormSystem.LoggedUser.UserObject["Password"].Value = GlobalLib.SecurityCrypt.EncryptText(newPassword);
                            StormSystem.LoggedUser.UserObject.Save();
                            infoMessage = "Heslo bylo úspěšně změněno.";
                        }
                        catch (Exception exc)
                        {
                            errorMessage = "Chyba změny hesla: "+exc.Message;
                        }
                    }
                }
            }

            profileFormats.Add("InfoMessage", infoMessage);
            profileFormats.Add("ErrorMessage", errorMessage);

            profileFormats.Add("obj", StormSystem.LoggedUser.UserObject);
            profileFormats.Add("OnSave", Page.GetPostBackEventReference(this, "OnSave"));

            Controls.Add(createTemplateControl(templateData, profileFormats));
        }


      
    }
}
