/*
 * Handles login and logout posted back from a page. DoEvent reads the user name and password from
 * posted form fields and passes them with the store given to the constructor to
 * StormCMSSystem.Login. On failure it sets Error and ErrorMessage for the page to show. On success
 * it redirects to LoginRedirect or back to the current URL, going first through the forum's
 * userutils page when YafForumUrl is set. Logout calls StormCMSSystem.Logout, then either
 * redirects or asks the caller to refresh, so the redirect properties must be set before DoEvent
 * runs.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using EvnoTia;
using System;

namespace StormCMS.Controllers {
   public class UserController : IController {
      private UserStore store;
      /// <summary>
      /// Set to true by a failed login; nothing in this class sets it back to false.
      /// </summary>
      bool error;

      public string YafForumUrl {
         get { return yafForumUrl; }
         set { yafForumUrl = value; }
      }
      
      public string ErrorMessage {
         get { return errorMessage; }
      }

      public bool Error {
         get { return error; }
      }

      public IUserInfo LoggedUser {
         get { return StormCMSSystem.LoggedUser; }
      }

      public bool IsLogged {
        get { return StormCMSSystem.LoggedUser != null; }
      }

      public string LoginRedirect {
         get { return loginRedirect; }
         set { loginRedirect = value; }
      }

      public string LogoutRedirect {
        get { return logoutRedirect; }
        set { logoutRedirect = value; }
      }

      string errorMessage = "";
      string loginRedirect = "";
      string logoutRedirect = "";
      string yafForumUrl = "";

      public UserController(UserStore store) {
         this.store = store;
      }

      /// <summary>
      /// Searches the whole page for the id and returns a TextBox's text or an HTML input's value;
      /// any other control type, or no match, gives an empty string.
      /// </summary>
      protected string getControlValue(Page page, string id) {
         Control ctrl = StormCMSSystem.FindControlFullRecursive(page, id);
         if (ctrl != null) {
            //neni konkretni Extender, ze ktereho muze jit value primo
            if (ctrl is TextBox)
               return ((TextBox)ctrl).Text;

            //inputControl
            if (ctrl is HtmlInputControl)
               return ((HtmlInputControl)ctrl).Value;
         }
         return "";
      }

      public string[] GetEventNames() {
         return new string[] { "DoLogin", "DoLogout" };
      }

      public void DoEvent(object sender, ControllerEventArgs e) {
         if (e.EventName.Equals("DoLogin")) {
            // Reads raw posted fields rather than control values, so the inputs must post under
            // exactly these names.
            string name = e.Page.Request.Form["Edit_UserName"];
            string password = e.Page.Request.Form["Edit_Password"];
            // Only the name is checked for emptiness; an empty or missing password is passed on to
            // Login.
            if (String.IsNullOrEmpty(name)) {
               error = true;
               errorMessage = "Není zadáno uživatelské jméno";
               return;
            }

            if (!StormCMSSystem.Login(name, password, store)) {
               error = true;
               errorMessage = "Chybné uživatelské jméno nebo heslo";
               return;
            } else {
               //Login PROSEL

               string url = e.Page.Request.Url.ToString();

               // Without LoginRedirect the user lands back on the URL that posted the login.
               if (loginRedirect != "")
                  url = loginRedirect;

               //Uzivatel je prihlasen i do yaf
               if (yafForumUrl != "") {
                  // The base is joined as is, so it needs a trailing slash: a base ending in
                  // forum/ gives forum/userutils.aspx, with the final target carried in backurl.
                  URL u = new URL(yafForumUrl + "userutils.aspx");
                  u.Query["action"] = "login";
                  u.Query["username"] = e.Page.Server.UrlEncode(name);
                  u.Query["password"] = e.Page.Server.UrlEncode(password);
                  u.Query["backurl"] = e.Page.Server.UrlEncode(url);
                  e.Page.Response.Redirect(u.ToString(), true);
               }
               //presmerovat jinam nebo jenom refreshnout stranku?
               else {
                  e.Page.Response.Redirect(url, true);
               }
            }
         }

         // A successful login has already redirected and a failed one returned, so at most one of
         // the two branches acts per event.
         if (e.EventName.Equals("DoLogout")) {
            StormCMSSystem.Logout();
            if (logoutRedirect != "") {
              //je nastaveno presmerovani po LOGOUT
               e.Page.Response.Redirect(logoutRedirect, true);
            }
            else {
              //refreshne se stranek
              e.RefreshUrl = true;
            }
         }
      }

      /// <summary>
      /// Only DoLogin gets a postback script, targeting the page with the event name as argument;
      /// every other name yields an empty string.
      /// </summary>
      public string GetEventReference(Page page, string eventName, params Object[] parameters) {
         if (eventName.Equals("DoLogin")) {
            return page.ClientScript.GetPostBackEventReference(page, "DoLogin");
         }

         return "";
      }
   }
}
