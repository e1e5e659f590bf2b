/*
 * Adds a controller object to the NVelocity control. createControl either uses a controller a
 * subclass has already assigned or builds one by reflection from ControllerType. It then puts the
 * controller and a postback script reference for each of its event names into the template
 * formats, and on postback hands the posted event argument to the controller. All of this runs
 * before base.createControl, so the template sees these entries when it is rendered. NVControl
 * calls createControl from OnInit or OnLoad, depending on CreateOnLoad.
 */
using System;

using DynamicObjects;
using EvnoTia;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Reflection;
using System.Xml.Serialization;

using StormCMS.Controllers;
using System.Security;
using GlobalLib;

namespace StormCMS.Controls
{
    /// <summary>Page stage at which the controller's events are processed (NVControl creates the control on Init or on Load).</summary>
    public enum ProcessEvents { OnInit, OnLoad }

    public class NVControllerControl : NVControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NVControllerControl"/> class.
        /// </summary>
        public NVControllerControl()
        {

        }

        /// <summary>
        /// Type name that createControl looks up only when no controller has been assigned.
        /// </summary>
        protected string controllerType = "";

        /// <summary>
        /// Gets or sets the type of the controller.
        /// </summary>
        /// <value>The type of the controller.</value>
        public string ControllerType
        {
            get { return controllerType; }
            set { controllerType = value; }
        }

        protected IController controller = null;
        /// <summary>
        /// Gets the controller.
        /// </summary>
        /// <value>The controller.</value>
        public IController Controller
        {
            get { return this.controller; }
        }

        protected ProcessEvents eventsTime;
        /// <summary>
        /// Creates the control.
        /// </summary>
        protected override void createControl()
        {
            if (this.controller == null && this.controllerType != "")
            {
                // The lookup ignores case and returns null instead of throwing; on a miss it is
                // retried with a "StormCMS." prefix, so "Controllers.DataList" resolves as
                // "StormCMS.Controllers.DataList".
                Type controllerObjectType = Type.GetType(this.controllerType, false, true);
                if (controllerObjectType == null)
                    controllerObjectType = Type.GetType("StormCMS." + controllerType, false, true);
                if (controllerObjectType == null)
                {
                    // Returning here skips base.createControl, so this message replaces the whole
                    // template output.
                    Controls.Add(new LiteralControl("Nenalezena třída '" + this.controllerType + "'"));
                    return;
                }

                
                // An empty type array finds only a public parameterless constructor.
                ConstructorInfo ci = controllerObjectType.GetConstructor(new Type[]{});

                if (ci == null)
                {
                    Controls.Add(new LiteralControl("Třída '" + this.controllerType + "' nemá defaultní konstruktor"));
                    return;
                }

                this.controller = ((IController)ci.Invoke(new object[] { }));
            }

            if (this.controller != null)
            {
                this.formats.Add("controller", this.controller);
                // Each event name becomes a formats key whose value is the __doPostBack script
                // that posts that name as the event argument.
                foreach (String an in this.controller.GetEventNames())
                {
                    formats.Add(an, Page.ClientScript.GetPostBackEventReference(this, an));
                }

                if (IsPostBack)
                {
                    foreach (String an in this.controller.GetEventNames())
                    {
                        ControllerEventArgs args = new ControllerEventArgs(Page, Request.Form["__EVENTARGUMENT"],formats);
                        // Names match the posted argument ignoring case, and a name ending in "*"
                        // matches as a prefix: "Delete*" fires for the argument "delete42".
                        if (an.ToUpper() == Request.Form["__EVENTARGUMENT"].ToUpper())
                            this.controller.DoEvent(this, args);
                        if (an.EndsWith("*"))
                            if (Request.Form["__EVENTARGUMENT"].ToUpper().StartsWith(an.ToUpper().Replace("*","")))
                                this.controller.DoEvent(this, args);
                        // When a handler sets RefreshUrl, the page is redirected to the same URL;
                        // Redirect with true ends the response, so the remaining names are not
                        // dispatched.
                        if (args.RefreshUrl)
                        {
                            Response.Redirect(Request.Url.ToString(), true);
                            return;
                        }
                    }
                }

            }
            base.createControl();
        }
    }
}
