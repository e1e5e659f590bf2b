/*
 * Drives the site's account flows end to end through a Browser that keeps cookies and does not
 * follow redirects, so each test reads Status and Location after a post to see where the site sent
 * it. Forms are built from the last fetched page with Browser.Form, which copies that page's
 * hidden fields and then sets the given names, so a page is fetched before its form is posted
 * wherever view state or the anti-spam stamp matters. The Account.LogIn extension posts straight
 * to the visitor login page and is also used by other test classes. Steps that depend on mail wait
 * on Servers.WaitForMail for a message that matches the recipient.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>
    /// Log in and out, the administration's gate, registration confirmed by a mailed link,
    /// lost password, profile. The seed holds the editor admin / admin and the visitor jana / jana.
    /// </summary>
    public class AccountTests
    {
        /// <summary>
        /// A wrong password leaves the visitor on the login page with the error. The right one
        /// answers Found, and the cookies the Browser keeps make the profile page show the
        /// logged-in name until the logout postback.
        /// </summary>
        [Fact]
        public void Visitor_LogsInAndOut()
        {
            using (Browser site = new Browser())
            {
                Assert.Contains("<div class=\"login-error\">Chybné uživatelské jméno nebo heslo</div>", site.LogIn("admin", "spatne"));
                site.LogIn("admin", "admin");
                // LogIn reports success only as a Found redirect; a failed login returns the login
                // page itself.
                Assert.Equal(HttpStatusCode.Found, site.Status);
                Assert.Contains("<span class=\"loggedUser\">Administrátor</span>", site.Get("/content/cz/profil.aspx"));

                // Logout is raised as a postback of the loginInfo control. The empty html copies
                // no hidden fields, so only the event target and argument are posted.
                site.Post("/content/cz/profil.aspx", Browser.Form("", "__EVENTTARGET", "loginInfo", "__EVENTARGUMENT", "Logout"));
                Assert.Equal("/", site.Location);
                Assert.Contains("<span class=\"unlogged\">Nejste přihlášen.</span>", site.Get("/content/cz/profil.aspx"));
            }
        }

        /// <summary>
        /// Covers both ways into the administration: the login form that stands in for an admin
        /// page, and the DSystem login with an explicit backUrl.
        /// </summary>
        [Fact]
        public void Editor_LogsInToTheAdministration()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/Users.aspx?userId=2000"); // an AdminPage: the login form stands in for it
                Assert.DoesNotContain("user-detail", html);
                // The admin login is posted with the hidden fields of the page shown in place of
                // Users.aspx, so its view state travels with the credentials.
                html = site.Post("/admin/Login.aspx", Browser.Form(html, "login$loginUserName", "admin", "login$loginPassword", "spatne", "login$loginButton", "Přihlásit"));
                Assert.Contains(">Neplatné uživatelské jméno nebo heslo</div>", html);
                site.Post("/admin/Login.aspx", Browser.Form(html, "login$loginUserName", "admin", "login$loginPassword", "admin", "login$loginButton", "Přihlásit"));
                // After a good login the browser is sent back to the page it first asked for,
                // query included.
                Assert.Equal("/Users.aspx?userId=2000", site.Location);
                Assert.Contains("value=\"jana\" name=\"user$dobjectPropertyEdit_SD21_UserName\"", site.Get(site.Location));

                // Logging out through DSystem.aspx ends the login, so the admin page shows the
                // login form again.
                site.Get("/DSystem.aspx?cm_action=logout");
                Assert.Contains("loginUserName", site.Get("/Users.aspx?userId=2000"));
                html = site.Get("/DSystem.aspx?cm_action=login&backUrl=/Users.aspx");
                // The postback target is taken from the page's own __doPostBack(...,'login') call,
                // so the test follows whatever id the page renders. If the call is missing, the
                // group is empty.
                string target = Regex.Match(html, @"__doPostBack\('([^']+)','login'\)").Groups[1].Value;
                site.Post("/DSystem.aspx?cm_action=login&backUrl=/Users.aspx", Browser.Form(html, "__EVENTTARGET", target, "__EVENTARGUMENT", "login", "Login_UserName", "admin", "Login_Password", "admin"));
                // With this route, backUrl alone decides the redirect target.
                Assert.Equal("/Users.aspx", site.Location);
                Assert.Contains("user-detail", site.Get("/Users.aspx?userId=2000"));
            }
        }

        [Fact]
        public void Registration_IsConfirmedByTheMailedLink()
        {
            // The name takes the last six digits of the clock ticks, so repeated runs usually
            // register a new user. For example, ticks ending in 123456 give petr123456.
            string name = "petr" + DateTime.Now.Ticks % 1000000, email = name + "@stormcms.test";
            using (Browser site = new Browser())
            {
                string page = "/content/cz/registrace.aspx", html = site.Get(page);
                Dictionary<string, string> form = Browser.Form(html, "__EVENTTARGET", "registration", "__EVENTARGUMENT", "OnSaveClick", "registration$Edit_UserName", name,
                    "registration$Edit_Password", "tajne", "registration$Edit_Name", "Petr Novák", "registration$Edit_Email", email);
                Assert.Contains("alert(\"Nebylo možno zpracovat data.", site.Post(page, form)); // posted sooner than a person could
                // The Anthem CheckUserName callback answers false for the name already held by the
                // seed visitor.
                Assert.Contains("\"value\":false", site.Post(page, Browser.Form("", "Anthem_CallBack", "true", "Anthem_Control", "registration", "Anthem_Method", "CheckUserName", "Anthem_Args", "[\"jana\"]")));
                // The plain ASP.NET client callback answers true for the fresh name.
                Assert.Contains("\"result\": true", site.Post(page, Browser.Form("", "__EVENTTARGET", "", "__CALLBACKID", "registration", "__CALLBACKPARAM", "{\"username\":\"" + name + "\"}")));
                // The captcha action must return JPEG data, recognised here by its JFIF marker.
                Assert.Contains("JFIF", site.Get("/CMSSystem.aspx?cm_action=res_captcha&key=reg&LineNoiseLevel=Low&BackgroundNoiseLevel=Low&FontWarpFactor=Low"));
                // The same form, with its original anti-spam stamp, is posted again only after
                // this pause, once it no longer counts as too early.
                Thread.Sleep(5500);
                Assert.Contains("alert(\"Děkujeme za registraci.", site.Post(page, form));

                Mail mail = Servers.WaitForMail(m => m.EnvelopeTo == email);
                Assert.Equal("Potvrzení registrace", mail.Subject);
                // Until the mailed link is opened, the new account cannot log in.
                Assert.Contains("Chybné uživatelské jméno nebo heslo", site.LogIn(name, "tajne"));
                // The confirmation link is cut from the mail body and opened on the test site by
                // its path and query only, so the host written in the mail does not matter.
                site.Get(new Uri(Regex.Match(mail.Body, @"http://\S+cm_action=confirmregistration\S+").Value).PathAndQuery);
                Assert.Equal("/", site.Location);
                site.LogIn(name, "tajne");
                Assert.Equal(HttpStatusCode.Found, site.Status);
            }
        }

        [Fact]
        public void Registration_WithoutUserName_IsRefused()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/content/cz/registrace.aspx");
                // The user name is posted empty; the other fields are filled so that only the name
                // can cause the refusal.
                html = site.Post("/content/cz/registrace.aspx", Browser.Form(html, "__EVENTTARGET", "registration", "__EVENTARGUMENT", "OnSaveClick", "registration$Edit_UserName", "",
                    "registration$Edit_Password", "tajne", "registration$Edit_Email", "nikdo@stormcms.test"));
                Assert.Contains("<div class=\"registration-error\">Uživatelské jméno není platné.</div>", html);
            }
        }

        /// <summary>
        /// The confirm call uses a differently cased address from the later check, so the test also
        /// shows that the addresses match regardless of case.
        /// </summary>
        [Fact]
        public void EmailConfirmation_IsKeptAndFound()
        {
            using (Browser site = new Browser())
            {
                string check = "/CMSSystem.aspx?cm_action=ajax_checkuserconfirm&username=jana";
                // Before confirmation, a pending confirm record exists but the address is not
                // verified.
                Assert.Contains("\"IsVerified\":false,\"ConfirmExists\":true", site.Get(check));
                Assert.Contains("\"Confirmed\":true", site.Get("/CMSSystem.aspx?cm_action=ajax_mailconfirm&email=Jana@stormcms.test&ModuleKey=Users&url=/potvrzeni"));
                Assert.Contains("\"IsVerified\":true", site.Get("/CMSSystem.aspx?cm_action=ajax_checkmailconfirm&email=jana@stormcms.test&ModuleKey=Users"));
                Assert.Contains("\"IsVerified\":true,\"ConfirmExists\":true", site.Get(check));
            }
        }

        [Fact]
        public void LostPassword_MailsTheUserHerLogin()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/content/cz/zapomenute-heslo.aspx");
                // Waits before posting, as the registration test does after its too-early post is
                // refused.
                Thread.Sleep(3500);
                html = site.Post("/content/cz/zapomenute-heslo.aspx", Browser.Form(html, "__EVENTTARGET", "lostPassword", "__EVENTARGUMENT", "OnSaveClick", "lostPassword$Edit_Email", "jana@stormcms.test"));
                Assert.Contains("alert(\"Přihlašovací údaje jsme poslali na váš e-mail.\");", html);
                // Matching the subject as well keeps other mail to the same address from being
                // taken.
                Mail mail = Servers.WaitForMail(m => m.EnvelopeTo == "jana@stormcms.test" && m.Subject == "Zaslání hesla");
                // Carriage returns are dropped so the two expected lines match whether the mail
                // breaks lines with CRLF or LF.
                Assert.Contains("uživatelské jméno: jana\nheslo: jana", mail.Body.Replace("\r", ""));
            }
        }

        [Fact]
        public void Profile_ChangeIsSaved()
        {
            using (Browser site = new Browser())
            {
                site.LogIn("jana", "jana");
                string html = site.Get("/content/cz/profil.aspx");
                // The profile form is nested, so its field names carry both the profileForm and
                // the userProfile prefixes.
                html = site.Post("/content/cz/profil.aspx", Browser.Form(html, "__EVENTTARGET", "profileForm$userProfile", "__EVENTARGUMENT", "OnSaveClick",
                    "profileForm$userProfile$Edit_FullName", "Jana Svobodová", "profileForm$userProfile$Edit_Email", "jana@stormcms.test", "profileForm$userProfile$Edit_Phone", "+420 777 123 456"));
                Assert.Contains("alert(\"Profil byl uložen.\");", html);
                // A fresh GET shows that the saved values are read back, not just echoed by the
                // postback.
                html = site.Get("/content/cz/profil.aspx");
                Assert.Contains("type=\"text\" value=\"Jana Svobodová\"", html);
                Assert.Contains("type=\"text\" value=\"+420 777 123 456\"", html);
            }
        }
    }

    /// <summary>
    /// Browser extensions shared by the test classes.
    /// </summary>
    public static class Account
    {
        /// <summary>Logs in (an editor or a visitor) through the visitor's login page (NVLoginControl): one
        /// plain post; Status is Found when the login took, else the page shows the error.</summary>
        public static string LogIn(this Browser site, string user, string password)
        {
            // No page is fetched first: the post carries no view state, only the DoLogin argument
            // and the two fields. A successful login then holds for later requests through the
            // Browser's cookies.
            return site.Post("/content/cz/prihlaseni.aspx", new Dictionary<string, string> {
                { "__EVENTTARGET", "" }, { "__EVENTARGUMENT", "DoLogin" }, { "Edit_UserName", user }, { "Edit_Password", password } });
        }
    }
}
