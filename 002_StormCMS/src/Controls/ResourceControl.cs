/*
 * Base for controls whose markup is a resource named after the runtime type's full name plus
 * ".ascx"; OnInit parses it into a child control and getControl finds elements in it by ID.
 */
using System;

using System.Web.UI;

namespace StormCMS.Controls
{    
    public class ResourceControl : ViewStateAttributeControl
    {
        private string getResource(string resourceName)
        {
            return StormCMSSystem.GetResource(GetType(), resourceName);
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // In the designer there is no page to parse into, so the markup is not loaded.
            if (DesignMode)
                return;

            string resource = getResource(GetType().FullName + ".ascx");
            Control c = Page.ParseControl(resource);

            Controls.Add(c);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        /// <summary>
        /// Virtual so subclasses can change the lookup; FindControl gives null for an unknown name.
        /// </summary>
        protected virtual Control getControl(string name)
        {
            return FindControl(name);
        }
    }
}
