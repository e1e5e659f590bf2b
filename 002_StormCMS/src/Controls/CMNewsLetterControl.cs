/*
 * Renders a newsletter signup form from a template and, on postback, saves the entered address as
 * a WM16_Contact record. The template's OnSave tag receives a postback reference with the argument
 * "save", which routes the click to RaisePostBackEvent. That method checks the anti-spam field
 * added in createControl, then creates or updates the contact.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using DynamicObjects;
using System.Net.Configuration;

namespace StormCMS.Controls {
	/// <summary>
	/// CMS control for Newsletter management
	/// </summary>
	public class CMNewsLetterControl : ModuleControl, IPostBackEventHandler {

		private string clientMessage = "";
		/// <summary>
		/// Message after user clicks the subscribe button
		/// </summary>
		public string ClientMessage { get { return clientMessage; } set { clientMessage = value; } }

		private HtmlInputHidden antiSpamInput;

		/// <summary>
		/// Contructor
		/// </summary>
		public CMNewsLetterControl()
			: base() {
			AntispamTimeout = 3;
		}

		/// <summary>
		/// Return default template
		/// </summary>
		/// <returns></returns>
		protected override string getDefaultTemplate(DObject obj) {
			return getDefaultResourceTemplate("NewsLetter.html");
		}

		/// <summary>
		/// Creates the main control
		/// </summary>
		protected override void createControl() {
			string templateTag = "";

			Control control = createMainTemplateControl(null,
				ref templateTag, new string[] { "OnSave" },
				new object[] { Page.ClientScript.GetPostBackEventReference(this, "save") });
			if (control != null) {
				Controls.Add(control);
				this.antiSpamInput = StormCMSSystem.AddAntiSpam(this);
			}
		}		

		/// <summary>
		/// Saves the subscriber after the subscribe button is clicked
		/// </summary>
		/// <param name="eventArgument"></param>
		public void RaisePostBackEvent(string eventArgument) {
			string saveStr = "save";
			if (eventArgument.StartsWith(saveStr)) {
				Control edit_email = StormCMSSystem.FindControlFullRecursive(this, "Edit_Email");
				if (edit_email != null) {
					// A failed anti-spam check aborts the request with an exception before any
					// field is read.
					if (!StormCMSSystem.CheckAntiSpam(this.antiSpamInput, AntispamTimeout))
						throw new NotSupportedException();

					string email = "";
					if (edit_email is TextBox)
						email = ((TextBox)edit_email).Text;

					if (edit_email is HtmlInputControl)
						email = ((HtmlInputControl)edit_email).Value;

					// Email stays empty when Edit_Email is neither a TextBox nor an
					// HtmlInputControl, and then nothing is saved.
					if (email != "") {
						ISelect sel = Binder["WM16_Contact"].Where("WM16_Email = {0}", email);
						DObject subscriber = null;
						// An existing contact with the same address is reused, so repeated signups
						// update one record and set Enabled back to 1; only a new record gets this
						// module's ModuleKey.
						if (sel.Objects.Count > 0) {
							subscriber = sel.Objects[0];
						} else {
							subscriber = Binder.NewObject("WM16_Contact");
							subscriber["ModuleKey"].Value = moduleKey;
						}
						updateObject(subscriber, "Edit_");
						subscriber["Enabled"].Value = 1;

						if (!subscriber.Save())
							throw new Exception(subscriber.Binder.GetLastMessage());

						// With no ClientMessage set, the page redirects to its own URL and the
						// response ends.
						if (clientMessage != "") {
							StormCMSSystem.AddClientMessage(Page, clientMessage, "", MessageTimeout, Request.Url.ToString());
						} else {
							Response.Redirect(Request.Url.ToString(), true);
						}
					}
				}
			}
		}
	}
}
