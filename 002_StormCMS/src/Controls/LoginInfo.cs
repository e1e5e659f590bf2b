/*
 * Runs the login check for the current request before the base control initializes, forcing a
 * login when ForceLogin is true.
 */
using System;

namespace StormCMS.Controls
{
    using System.Web.UI;
    using GlobalLib;

    public class LoginInfo : CMLoginInfoControl
    {        
        private bool forceLogin = false;
        
        public bool ForceLogin
        {
            get { return forceLogin; }
            set { forceLogin = value; }
        }

        protected override void OnInit(System.EventArgs e)
        {
            // ForceLogin must be set before Init, e.g. in markup, for this check to use it.
            StormCMSSystem.CheckLogin(System.Web.HttpContext.Current, forceLogin);

            base.OnInit(e);
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
        }

        
    }
}
