/*
 * Central static facade of the CMS web application, tying page code to the EvnoTia.StormSystem
 * runtime and the database binders. Constructing one instance registers it as Current and
 * subscribes the session, logged-user and data-binder callbacks. Reload runs lazily on the first
 * Settings or binder access. It builds the system and data binders, imports extra field
 * definitions, loads settings, initialises modules and only then publishes Binder. The other
 * members work from that shared state: login and rights checks, language from the URL, image
 * uploads and resized cache files, nested-set tree upkeep, nice URLs, HMAC-signed links,
 * placeholder and NVelocity templating, mail, SMS and PDF output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvnoTia;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using DynamicObjects;
using System.Web.SessionState;
using System.Security.Cryptography;
using System.Web.UI.HtmlControls;
using System.Xml.Serialization;
using System.ServiceModel;
using System.Xml.Linq;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Web.Configuration;
using System.Reflection;
using System.Configuration;
using System.IO;
using System.Data;
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Data.SqlClient;
using Commons.Collections;
using NVelocity.Runtime.Resource;
using NVelocity.Runtime.Resource.Loader;
using Microsoft.CSharp;
using System.Net;
using System.Globalization;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;
using System.Reflection.Emit;
using System.Threading;
using System.Web.Caching;
using Image = System.Drawing.Image;

/// <summary>
/// Obsahuje definici objektu reprezentujícího rozhraní Storm CMS
/// </summary>
namespace StormCMS
{
    /// <summary>Where the NVelocity engine is kept: in a static field, or per request in HttpContext.Items.</summary>
    public enum VelocityStore { Static, PerRequest }

    /// <summary>Users that Login checks: the CMS's own (SD21_User) or the YAF forum's.</summary>
    public enum UserStore { Storm, Yaf }

    /// <summary>
    /// Definuje základní rozhraní Strom CMS
    /// </summary>
    public class StormCMSSystem : IRequiresSessionState
    {
        /// <summary>Příznak, že hodnoty systému jsou již inicializovány</summary>
        private static bool initialized = false;
        /// <summary>Adresář s cache obrázky</summary>
        public static string ImageCachePath = "~/cache/img";
        /// <summary>
        /// Chooses where the velocityEngine property keeps the NVelocity engine. FormatNVTemplate
        /// builds and stores a new engine whenever the chosen store is empty, so switching this
        /// value after start-up makes the next template call build a new engine.
        /// </summary>
        public static VelocityStore VelocityStore = StormCMS.VelocityStore.Static;
        /// <summary>Cache objektů</summary>
        private static Dictionary<string, DObject> cachedCoolUrls = new Dictionary<string, DObject>();

        /// <summary>
        /// Process-wide key/value strings shared by every request. Both accessors lock on the
        /// dictionary itself, and FormatTemplate reads these values through the {#global#name#}
        /// action.
        /// </summary>
        private static Dictionary<string, string> globalVariables = new Dictionary<string, string>();

        /// <summary>Objekt definující instanci CMS settings</summary>
        private static CMSSettings settings = null;
        /// <summary>Příznak indikující, zda je zapnutý mód Debug</summary>
        private static int debug = -1;
        /// <summary>Klíč pro podpis (MAC) zabezpečených požadavků</summary>
        private const string securityString = "CHANGE_ME_MAC_SECRET";

        /// <summary>
        /// Used by CheckEmailValid, which lowercases the address first because the character
        /// classes list only lowercase letters. The pattern has no ^ or $ anchors, so Regex.IsMatch
        /// succeeds when an address-shaped part appears anywhere in the input.
        /// </summary>
        public const string ValidateEmailPattern = "[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?";

        /// <summary>
        /// Set by the constructor and appended to EvnoTia.StormSystem.Modules. GetCoolUrl asks it
        /// whether an object may get a nice URL, so an instance must be constructed before
        /// GetCoolUrl is called.
        /// </summary>
        public static StormCMSModule StormModule;
        /// <summary>
        /// Assigned by Reload to the binder over the system design. It uses SQL when a system
        /// connection string is configured and the embedded XML design otherwise.
        /// </summary>
        public static IDataBinder SystemBinder;
        public static CreateEditorEventHandler OnCreateEditor;
        /// <summary>
        /// When subscribed, HasEditorRights raises it last with the object, name, module key and
        /// user id. A Write right of Allow forces true, Deny forces false, and any other value
        /// keeps the computed answer.
        /// </summary>
        public static GetUserRightsEventHandler OnGetUserRights;

        #region global variables
        /// <summary>
        /// Inserts or overwrites under the dictionary lock, so the last writer wins and
        /// GetGlobalVariable waits for an update in progress.
        /// </summary>
        public static void SetGlobalVariable(string key, string value)
        {
            lock (globalVariables)
            {
                if (globalVariables.ContainsKey(key))
                    globalVariables[key] = value;
                else
                    globalVariables.Add(key, value);
            }
        }

        /// <summary>
        /// Unknown keys yield an empty string. On a miss TryGetValue sets res to null, so the early
        /// return inside the lock replaces it with "".
        /// </summary>
        public static string GetGlobalVariable(string key)
        {
            string res = "";
            lock (globalVariables)
            {
                if (!globalVariables.TryGetValue(key, out res))
                    return "";
            }
            return res;
        }
        #endregion

        /// <summary>
        /// Gets the actual systems settings.
        /// </summary>
        public static CMSSettings Settings
        {
            get
            {
                // The first read runs the full Reload: licence check, binders and module
                // initialisation. If Reload returns early on a failed licence check, settings
                // stays null and this getter returns null; Debug and GetCachedImageURL test for
                // that case.
                if (settings == null)
                    Reload();
                return settings;
            }
        }

        /// <summary>
        /// Strom objects binder.
        /// </summary>
        public static StormDBDataBinder Binder
        {
            // Published by Reload only after the modules are initialised. EvnoTia's data-binder
            // callback calls Reload while this property is still null.
            get;
            set;
        }

        /// <summary>
        /// String helper functions for storm CMS.
        /// </summary>
        public static StringHelper StringHelper
        {
            // Like the other helper properties here, each read creates a new instance, so nothing
            // is kept between two uses of StormCMSSystem.StringHelper.
            get { return new StringHelper(); }
        }

        /// <summary>
        /// Objects helper functions for storm CMS.
        /// </summary>
        public static ObjectHelper ObjectHelper
        {
            get { return new ObjectHelper(); }
        }

        /// <summary>
        /// Math helper functions for storm CMS.
        /// </summary>
        public static MathHelper MathHelper
        {
            get { return new MathHelper(); }
        }

        /// <summary>
        /// Url saver functions for storm CMS.
        /// </summary>
        public static UrlHelper UrlHelper
        {
            get { return new UrlHelper(); }
        }

        /// <summary>
        /// CMS functions.
        /// </summary>
        public static CMSHelper CMSHelper
        {
            get { return new CMSHelper(); }
        }

        /// <summary>
        /// Data helper for storm CMS to help with data manipulation.
        /// </summary>
        public static DataHelper DataHelper
        {
            get { return new DataHelper(); }
        }

        /// <summary>
        /// Returns a new Serie on every read, like the helper properties above.
        /// </summary>
        public static Serie Serie
        {
            get { return new Serie(); }
        }

        /// <summary>
        /// Konstruktor definuje statickou instanci (třídy StormCMSSystem)
        /// </summary>
        public StormCMSSystem()
        {
            // Inside a web application the instance is stored in Application["System"]. Without an
            // HTTP context it is kept in the static current field, which the Current getter checks
            // first.
            if (HttpContext.Current != null && HttpContext.Current.Application != null)
            {
                HttpContext.Current.Application["System"] = this;
            }
            else
            {
                current = this;
            }

            // Handlers are added with += on each construction. Building a second instance
            // subscribes them again and appends a second StormCMSModule to the shared module list.
            EvnoTia.StormSystem.OnGetLoggedUser += getLoggedUser;
            EvnoTia.StormSystem.OnGetSessionParam += getSessionParam;
            EvnoTia.StormSystem.OnSetSessionParam += setSessionParam;
            EvnoTia.StormSystem.OnGetDataBinder += EvnoTia_StormSystem_OnGetDataBinder;

            // StormModule is pointed at the newest module before that module is added, so
            // GetCoolUrl consults the latest one.
            StormModule = new StormCMSModule();
            EvnoTia.StormSystem.Modules.Add(StormModule);
        }

        /// <summary>
        /// Univerzální přístup k datům v session
        /// </summary>
        /// <param name="name">Název objektu (jméno)</param>
        /// <returns>Hodnota parametru (objekt), když neexistuje, vrací null</returns>
        protected virtual object getSessionParam(string name)
        {
            // Returns null both when there is no session and when the key is absent.
            // HttpContext.Current is dereferenced without a check, so this needs a live request.
            if (HttpContext.Current.Session == null || HttpContext.Current.Session[name] == null)
                return null;

            return HttpContext.Current.Session[name];
        }
        /// <summary>
        /// Univerzální nastavení proměnné v session
        /// </summary>
        /// <param name="name">Jméno</param>
        /// <param name="value">Nová hodnota</param>
        protected virtual void setSessionParam(string name, object value)
        {
            // The getter returns null without a session; here a missing session raises an
            // exception instead of dropping the value.
            if (HttpContext.Current.Session == null)
                throw new Exception("Nebyla nalezena aktivní session.");
            HttpContext.Current.Session[name] = value;
        }
        /// <summary>
        /// Vrací přístup k loginu
        /// </summary>
        /// <returns>Reference na login - za předpokladu, že přihlášení proběhlo správně</returns>
        protected virtual object getLoggedUser()
        {
            // Reads the object that Login and CheckLogin store under "LoggedUserObject" and that
            // Logout clears. Outside a request or session it reports no user.
            if (HttpContext.Current == null || HttpContext.Current.Session == null || HttpContext.Current.Session["LoggedUserObject"] == null)
                return null;
            return HttpContext.Current.Session["LoggedUserObject"];
        }

        /// <summary>
        /// Design version passed to the StormDBDataBinder in Reload and checked by CheckLogin,
        /// whose auto-login handles only version 3. A subclass may override it.
        /// </summary>
        protected virtual int systemDesignVersion
        {
            get { return 3; }
        }

        /// <summary>
        /// Linear search of the session list "AppRequests" by Id. The first matching entry wins;
        /// null means no session, no list or no match.
        /// </summary>
        protected virtual AppRequest getRequest(Guid guid)
        {
            if (HttpContext.Current.Session == null || HttpContext.Current.Session["AppRequests"] == null)
                return null;
            foreach (AppRequest req in (List<AppRequest>)HttpContext.Current.Session["AppRequests"])
                if (req.Id == guid)
                    return req;
            return null;
        }

        /// <summary>
        /// The list is created on first use, and entries are appended without a duplicate check.
        /// </summary>
        protected virtual void addRequest(AppRequest r)
        {
            if (HttpContext.Current.Session == null)
                throw new Exception("Není aktivní session");
            if (HttpContext.Current.Session["AppRequests"] == null)
                HttpContext.Current.Session["AppRequests"] = new List<AppRequest>();
            ((List<AppRequest>)HttpContext.Current.Session["AppRequests"]).Add(r);
        }

        /// <summary>
        /// Guid.Empty empties the whole list. Otherwise the matching request and every request
        /// added after it are removed: with [A, B, C], removing B leaves [A]. RemoveRange shrinks
        /// Count to i, which ends the loop.
        /// </summary>
        protected virtual void removeRequest(Guid guid)
        {
            if (HttpContext.Current.Session == null || HttpContext.Current.Session["AppRequests"] == null)
                return;
            List<AppRequest> reqs = (List<AppRequest>)HttpContext.Current.Session["AppRequests"];
            if (guid == Guid.Empty)
                reqs.Clear();
            for (int i = 0; i < reqs.Count; i++)
                if (reqs[i].Id == guid)
                    reqs.RemoveRange(i, reqs.Count - i);
        }

        protected virtual void clearRequests()
        {
            // Clearing is expressed as removing Guid.Empty, which removeRequest treats as
            // remove-all.
            removeRequest(Guid.Empty);
        }

        /// <summary>
        /// Only set when the constructor ran without an HttpContext or Application object.
        /// </summary>
        private static StormCMSSystem current = null;
        public static StormCMSSystem Current
        {
            get
            {
                // The static instance takes precedence. Otherwise the instance in
                // Application["System"] is returned; this needs HttpContext.Current and yields
                // null if no instance was stored.
                if (current != null)
                    return current;
                return (StormCMSSystem)HttpContext.Current.Application["System"];
            }
        }

        /// <summary>Vrací URL bez rewritu</summary>
        public static Uri OriginalUrl
        {
            get
            {
                // Outside a request this throws instead of returning null.
                if (HttpContext.Current == null)
                    throw new Exception("HttpContext is null.");

                // When a URL rewriting step stored the client's requested URL in
                // Items["UrlRewriterOriginalUrl"], that value is returned instead of Request.Url.
                if (HttpContext.Current.Items["UrlRewriterOriginalUrl"] != null)
                    return HttpContext.Current.Items["UrlRewriterOriginalUrl"] as Uri;

                if (HttpContext.Current.Request == null)
                    throw new Exception("HttpRequest is null.");
                return HttpContext.Current.Request.Url;
            }
        }

        /// <summary>
        /// Gets the new line string character.
        /// </summary>
        public static string NewLine
        {
            get { return Environment.NewLine; }
        }

        /// <summary>
        /// Gets the current date and time (DateTime.Now).
        /// </summary>
        public static DateTime DateTimeNow
        {
            get { return DateTime.Now; }
        }

        public static HttpContext Context
        {
            get
            {
                return HttpContext.Current;
            }
        }

        /// <summary>
        /// Vrací jazyk z URL ("cz")
        /// <remarks>Vrací segment za "/content/". Př: /content/cz/o-nas/mapa, vrací string "cz"</remarks>
        /// </summary>
        public static string GetLanguage(string url)
        {
            // Example: "/shop/content/EN/o-nas" yields "en". Everything after "/content/" is cut
            // at the next slash and lowercased. "/content/cz" without a following slash gives "".
            // The asset folders js, css, img, image and images are not treated as languages. The
            // "/content/" match is case-sensitive.
            if (url.Contains("/content/"))
            {
                url = url.Substring(url.IndexOf("/content/") + "/content/".Length);

                if (url.Contains("/"))
                {
                    string lang = url.Substring(0, url.IndexOf("/")).ToLower();

                    if (lang=="js" || lang=="css" || lang=="img" || lang=="image" || lang=="images")
                        return "";

                    return lang;
                }
            }
            return "";
        }

        /// <summary>
        /// Vrací aktuální lokalizaci
        /// </summary>
        public static CultureInfo Culture
        {
            get
            {
                // Site codes that are not culture names are mapped, e.g. "cz" to cs-CZ and "ua" to
                // uk-UA. Anything else goes straight to GetCultureInfo, which throws
                // CultureNotFoundException for unknown names.
                string language = Language.ToLower();
                switch (language)
                {
                    case "cz":
                        return CultureInfo.GetCultureInfo("cs-CZ");
                    case "en":
                        return CultureInfo.GetCultureInfo("en-GB");
                    case "ua":
                        return CultureInfo.GetCultureInfo("uk-UA");
                    case "ru":
                        return CultureInfo.GetCultureInfo("ru-RU");
                    case "de":
                        return CultureInfo.GetCultureInfo("de-DE");
                    case "pl":
                        return CultureInfo.GetCultureInfo("pl-PL");
                    case "ko":
                        return CultureInfo.GetCultureInfo("ko-KR");
                    default:
                        return CultureInfo.GetCultureInfo(language);

                }
            }
        }

        /// <summary>
        /// Vrací aktuální jazyk (cz)
        /// <remarks>
        /// 1. hledá v URL (segment za /content/)
        /// 2. v administraci použije jazyk ze Session
        /// 3. defaultní jazyk - WebConfig "DefaultLanguage"</remarks>
        /// </summary>
        public static string Language
        {
            get
            {
                // The language is cached in Items once it is found in the URL's /content/ segment
                // or, on admin pages, in the session. If neither gives a language, DefaultLanguage
                // is used. Without an HttpContext only the default is returned.
                if (HttpContext.Current != null)
                {
                    if (HttpContext.Current.Items["StormCMSSystem.Language"] != null)
                        return (string)HttpContext.Current.Items["StormCMSSystem.Language"];

                    if (HttpContext.Current.Request != null && HttpContext.Current.Request.Url != null)
                    {
                        // The request URL is lowercased and backslashes become slashes. When a
                        // rewriter stored path info in Items, that value replaces the URL and is
                        // used exactly as stored.
                        string url = HttpContext.Current.Request.Url.ToString().ToLower().Replace("\\", "/"); 
                        if (HttpContext.Current.Items["UrlRewriterRewritedPathInfo"] != null)
                        {
                            url = HttpContext.Current.Items["UrlRewriterRewritedPathInfo"].ToString();
                        }

                        string language = GetLanguage(url);

                        if (!string.IsNullOrEmpty(language))
                        {
                            if (HttpContext.Current.Session != null)
                            {
                                // The session copy lets admin pages, whose URLs have no /content/
                                // segment, keep the language last taken from a site URL.
                                HttpContext.Current.Session["StormCMSSystem.Language"] = language;

                                if (Debug)
                                    LogToSession(string.Format("Changed language to: '{0}' from url: '{1}'", language, url));
                            }
                            HttpContext.Current.Items["StormCMSSystem.Language"] = language;
                            return language;
                        }
                        else if (url.Contains("/admin/") || url.Contains("/admin_site/"))
                        {
                            if (HttpContext.Current.Session != null && HttpContext.Current.Session["StormCMSSystem.Language"] != null)
                            {
                                language = HttpContext.Current.Session["StormCMSSystem.Language"].ToString();
                                HttpContext.Current.Items["StormCMSSystem.Language"] = language;
                                return language;
                            }

                        }

                    }
                }

                // The default language is not stored in Items, so later reads in the same request
                // repeat the lookup.
                return DefaultLanguage;
            }
        }
        /// <summary>
        /// Defaultní jazyk
        /// </summary>
        public static string DefaultLanguage
        {
            get
            {
                // Read from web.config on every call: "DefaultLanguage" first, then "DefaultLang",
                // and finally "cz".
                if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["DefaultLanguage"]))
                    return WebConfigurationManager.AppSettings["DefaultLanguage"];
                if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["DefaultLang"]))
                    return WebConfigurationManager.AppSettings["DefaultLang"];
                return "cz";
            }
        }
        /// <summary>
        /// Language compatible with html standart
        /// </summary>
        public static string HtmlLanguage
        {
            get
            {
                // Only "cz" differs from its HTML lang code. Other languages pass through
                // lowercased, e.g. "EN" becomes "en".
                string lang = Language.ToLower();
                if (lang == "cz")
                    return "cs";
                return lang;
            }
        }
        /// <summary>
        /// Vrací, zda je aktuální jazyk jiný než defaultní
        /// </summary>
        public static bool Localized
        {
            // Plain string comparison. A default configured as "CZ" differs from a URL language
            // "cz", which is always lowercased.
            get { return Language != DefaultLanguage;}
        }
        /// <summary>
        /// Indican compilation in Debug mode
        /// </summary>
        public static bool Debug
        {
            get
            {
                // Precedence: a value fixed by the setter, then web.config "Debug", then the Debug
                // setting from the database. Reading Settings can trigger Reload. bool.Parse and
                // Convert.ToBoolean both throw on text other than true/false. Each read also
                // copies the result to EvnoTia.StormSystem.Debug.
                bool res = false;

                if (debug != -1)
                    res = (debug == 1);
                else if (WebConfigurationManager.AppSettings["Debug"] == null)
                {
                    if (Settings != null)
                        res = bool.Parse(Settings[CMSSettings.SettingsType.Debug]);
                }
                else
                    res = Convert.ToBoolean(WebConfigurationManager.AppSettings["Debug"]);

                EvnoTia.StormSystem.Debug = res;
                return res;
            }
            set
            {
                // Once set, debug stays 1 or 0 for the life of the process. The setter offers no
                // way back to the configuration lookup that -1 selects.
                if (value)
                    debug = 1;
                else
                    debug = 0;    
            }
        }
        /// <summary>
        /// Gets the protected connection string.
        /// </summary>
        public static string ConnectionString
        {
            get 
            {
                // Throws when the key is missing. That makes the parameterless Reload fail, and
                // with it the first Settings read.
                if (WebConfigurationManager.AppSettings["ConnectionString"] == null)
                    throw new Exception("Není definován parametr 'ConnectionString'");
                return WebConfigurationManager.AppSettings["ConnectionString"]; 
            }
        }

        public static string SystemConnectionString
        {
            get
            {
                // May be null. Reload then builds the system binder from the embedded XML design
                // instead of SQL.
                return WebConfigurationManager.AppSettings["SystemConnectionString"];
            }
        }

        /// <summary>
        /// Gets the logged user.
        /// </summary>
        public static IUserInfo LoggedUser
        {
            get
            {
                // EvnoTia resolves this through the OnGetLoggedUser callback subscribed in the
                // constructor, i.e. getLoggedUser and the session.
                return EvnoTia.StormSystem.LoggedUser;
            }
        }
        /// <summary>
        /// Gets the logged contact.
        /// </summary>
        public static DObject LoggedContact
        {
            get
            {
                // Any logged user that is not a CMSUserInfo yields null.
                if (LoggedUser != null && LoggedUser is CMSUserInfo)
                    return ((CMSUserInfo)LoggedUser).Contact;
                else
                    return null;
            }
        }
        /// <summary>
        /// Informace o aktuálním uživateli
        /// <remarks>Vrací aktuálního uživatele vč html odkazu na odhlášení</remarks>
        /// </summary>
        public static string LoggedUserInfo
        {
            get
            {
                // Returns an HTML fragment whose logout link points to DSystem.aspx with
                // cm_action=logout. The texts are Czech.
                if (EvnoTia.StormSystem.LoggedUser != null)
                    return "User: " + EvnoTia.StormSystem.LoggedUser.FullName + " <a href=\"DSystem.aspx?cm_action=logout\" >odhlásit</a>";
                return "Uživatel nepřihlášen";
            }
        }
        /// <summary>
        /// Vrací verzi aktuálního design systému
        /// </summary>
        public static int SystemDesignVersion
        {
            // Needs a constructed instance, because the version comes from the overridable
            // systemDesignVersion.
            get { return StormCMSSystem.Current.systemDesignVersion; }
        }
        /// <summary>
        /// Gets the upload folder.
        /// </summary>
        public static string UploadDir
        {
            get 
            {
                // Site-relative folder for uploads. It is "/files/" unless web.config "UploadDir"
                // is set; GetUploadFileName maps and creates it.
                if (WebConfigurationManager.AppSettings["UploadDir"] == null)
                    return "/files/";
                return WebConfigurationManager.AppSettings["UploadDir"]; 
            }
        }
        /// <summary>
        /// Vrací prefix titulku stránek
        /// </summary>
        public static string PageTitlePrefix
        {
            get
            {
                if (WebConfigurationManager.AppSettings["PageTitle"] == null)
                    return "";
                return WebConfigurationManager.AppSettings["PageTitle"];
            }
        }
        /// <summary>
        /// Gets List of modules.
        /// </summary>
        public static List<IStormModule> Modules
        {
            get { return EvnoTia.StormSystem.Modules; }
        }
        /// <summary>
        /// Gets the last module.
        /// </summary>
        public static IStormModule LastModule
        {
            get
            {
                // Last entry of the shared module list, or null when the list is empty.
                if (EvnoTia.StormSystem.Modules.Count > 0)
                    return EvnoTia.StormSystem.Modules[Modules.Count - 1];
                return null;
            }
        }

        /// <summary>
        /// Gets the temporary directory of web.
        /// </summary>
        public static string GetTempDir()
        {
            // Maps "/temp" from the site root rather than the application root, and creates the
            // folder on first use.
            string tempdir = HttpContext.Current.Server.MapPath("/temp");
            if (!Directory.Exists(tempdir))
                Directory.CreateDirectory(tempdir);
            return tempdir;
        }

        /// <summary>
        /// Čistí cache objekty
        /// </summary>
        public static void ClearOutputCache()
        {
            // Mono's cache cannot replace a NotRemovable item (the second login failed): it goes first
            HttpContext.Current.Cache.Remove("StormCMSPage_Cache");
            // Inserting a new timestamp replaces the item, so any cache entry created with a
            // dependency on this key is evicted. NotRemovable keeps the marker itself out of
            // memory-pressure eviction, and DateTime.MaxValue with TimeSpan.Zero means it does not
            // expire.
            HttpContext.Current.Cache.Insert("StormCMSPage_Cache", DateTime.Now, null, DateTime.MaxValue, TimeSpan.Zero, CacheItemPriority.NotRemovable, null);
            lock (cachedCoolUrls)
            {
                // The nice-URL object cache is emptied at the same time, under its own lock.
                cachedCoolUrls.Clear();
            }
        }

        #region Captcha
        /// <summary>
        /// Vrací captcha image
        /// </summary>
        /// <param name="key">Captcha key</param>
        /// <returns>Captcha image</returns>
        public static System.Drawing.Image GetCaptchaImage(string key)
        {
            // Keeps a per-session dictionary of captchas, created on the first call. The noise and
            // warp levels come from the LineNoiseLevel, BackgroundNoiseLevel and FontWarpFactor
            // request parameters. Enum.Parse throws when one is missing or is not a member name.
            Dictionary<string, CaptchaImage> captchas;
            if (HttpContext.Current.Session["captchas"] == null)
            {
                captchas = new Dictionary<string, CaptchaImage>();
                HttpContext.Current.Session["captchas"] = captchas;
            }
            else
                captchas = (Dictionary<string, CaptchaImage>)HttpContext.Current.Session["captchas"];

            CaptchaImage img = null;
            if (captchas.ContainsKey(key))
                img = captchas[key];
            img = new CaptchaImage();
            img.LineNoise = (CaptchaImage.LineNoiseLevel)Enum.Parse(typeof(CaptchaImage.LineNoiseLevel), HttpContext.Current.Request["LineNoiseLevel"]);
            img.BackgroundNoise = (CaptchaImage.BackgroundNoiseLevel)Enum.Parse(typeof(CaptchaImage.BackgroundNoiseLevel), HttpContext.Current.Request["BackgroundNoiseLevel"]);
            img.FontWarp = (CaptchaImage.FontWarpFactor)Enum.Parse(typeof(CaptchaImage.FontWarpFactor), HttpContext.Current.Request["FontWarpFactor"]);
            // Clearing before adding leaves only the newest captcha in the session, stored under
            // the given key.
            captchas.Clear();
            captchas.Add(key, img);
            return img.RenderImage();
        }
        #endregion

        /// <summary>
        /// Check if the extension is allowed to upload
        /// </summary>
        /// <param name="filename">Filename of the file to check</param>
        /// <returns>True if allowed</returns>
        public static bool CheckValidExtension(string filename)
        {
            // AllowedFiles is a semicolon-separated list, and the test is a substring search for
            // "ext;". Example: "Photo.JPG" becomes "jpg" and passes against "gif;jpg;png;". The
            // last list entry therefore needs its own trailing semicolon.
            string ext = Path.GetExtension(filename).ToLower();
            if (ext.StartsWith("."))
                ext = ext.Substring(1);
            return Settings[CMSSettings.SettingsType.AllowedFiles].ToLower().Contains(ext + ";");
        }

        /// <summary>
        /// Vrací plnou URL adresu na základě virtuální
        /// </summary>
        /// <param name="virtualUrl">URL adresa</param>
        /// <param name="page">Referenční obsahující nadřazenou stránku</param>
        /// <returns>Plná URL adresa</returns>
        public static string GetFullUrl(string virtualUrl, Page page = null)
        {
            // With a page, ResolveUrl expands "~" against the application; without one, "~" is
            // simply removed. The result is resolved against the current request URL, so "/a.aspx"
            // starts at the host root and "a.aspx" is relative to the current directory.
            if (page != null)
                virtualUrl = page.ResolveUrl(virtualUrl);
            return new Uri(HttpContext.Current.Request.Url, virtualUrl.Replace("~", "")).ToString();
        }

        /// <summary>
        /// Vrací virtuální path z fyzické
        /// </summary>
        /// <param name="physicalPath">Fyzická cesta</param>
        /// <returns>Virtuální cesta aplikace</returns>
        public static string GetVirtualPath(string physicalPath)
        {
            // The path keeps its case (file systems other than Windows' tell it); only the root is compared without case.
            string filename = HttpContext.Current.Server.MapPath(physicalPath);
            // Example: root "C:\site\" and a file mapping to "C:\site\img\a.jpg" give "img\a.jpg",
            // then "img/a.jpg". With ApplicationPath "/" the string becomes "//img/a.jpg", which
            // the final replacement turns into "/img/a.jpg".
            string root = HttpContext.Current.Server.MapPath("~/");
            // Paths outside the application root are not shortened, but they still get the
            // application path as a prefix.
            if (filename.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                filename = filename.Substring(root.Length);
            filename = filename.Replace("\\", "/");
            filename = HttpContext.Current.Request.ApplicationPath + "/" + filename;
            filename = filename.Replace("///", "/").Replace("//", "/");
            return filename;
        }

        /// <summary>
        /// Definuje název uploadovaného souboru
        /// </summary>
        /// <param name="prefix">Prefix uplodovaného souboru</param>
        /// <param name="filename">Filename of file to upload</param>
        /// <returns>Vrací Filename of uploaded file</returns>
        public static string GetUploadFileName(string prefix, string filename)
        {
            // Ensures the upload folder and any prefix subfolder exist. The name is prefix + a new
            // binder id, then "_" + language when it is not the default, then the original
            // extension. Example: prefix "art_", id 1234, language "en" against default "cz", and
            // "a.png" give Path.Combine("/files/art", "art_1234_en.png"). Each call takes a new id
            // from the binder.
            if(!Directory.Exists(HttpContext.Current.Server.MapPath(UploadDir)))
                Directory.CreateDirectory(HttpContext.Current.Server.MapPath(UploadDir));
            string fullpath = UploadDir;
            if (!string.IsNullOrEmpty(prefix))
            {
                // The subfolder name is the prefix with spaces, underscores and dashes trimmed
                // from its ends. The file name keeps the prefix untouched.
                fullpath = Path.Combine(UploadDir, prefix.Trim(" _-".ToCharArray()));
                if (!Directory.Exists(HttpContext.Current.Server.MapPath(fullpath)))
                    Directory.CreateDirectory(HttpContext.Current.Server.MapPath(fullpath));
            }
            string dstfilename = prefix + EvnoTia.StormSystem.Binder.GetNewId();
            if (Language.ToLower() != DefaultLanguage.ToLower())
                dstfilename = dstfilename + "_" + Language;
            dstfilename += Path.GetExtension(filename);
            dstfilename = Path.Combine(fullpath, dstfilename);
            return dstfilename;
        }

        /// <summary>
        /// Uploaduje soubor na server
        /// </summary>
        /// <param name="upload">Uplodovaný soubor</param>
        /// <param name="prefix">Prefix uloženého Filename</param>
        /// <returns>Uložený Filename (filename#originalfile)</returns>
        public static string UploadFile(HttpPostedFile upload, string prefix)
        {
            // Returns "<virtual path>#<original file name>". getImageFile strips the "#..." part
            // again when the value is used as an image.
            string dstfilename = GetUploadFileName(prefix, upload.FileName);
            string fullpath = HttpContext.Current.Server.MapPath(dstfilename);
            upload.SaveAs(fullpath);
            if (StormCMSSystem.Debug)
                EvnoTia.StormSystem.LogMessage(LogType.Debug, "File upload", "Uploded: " + fullpath + Environment.NewLine + "Result: " + dstfilename);
            return dstfilename + "#" + Path.GetFileName(upload.FileName);
        }

        /// <summary>
        /// Zkopíruje dočasný soubor do adresáře uploadů
        /// </summary>
        /// <param name="filename">Cesta k dočasnému souboru</param>
        /// <param name="prefix">Prefix uloženého Filename</param>
        /// <param name="addName">Připojí původní název souboru</param>
        /// <returns>Uložený Filename (filename#originalfile)</returns>
        public static string UploadTemp(string filename, string prefix, bool addName)
        {
            // Copies with overwrite enabled. addName decides whether the "#original name" suffix
            // is appended.
            FileInfo orig = new FileInfo(filename);
            string dstfilename = GetUploadFileName(prefix, orig.Name);
            string fullpath = HttpContext.Current.Server.MapPath(dstfilename);
            File.Copy(orig.FullName, fullpath, true);
            if (StormCMSSystem.Debug)
                EvnoTia.StormSystem.LogMessage(LogType.Debug, "File upload", "Uploded: " + fullpath + Environment.NewLine + "Result: " + dstfilename);
            if (addName)
                return dstfilename + "#" + Path.GetFileName(orig.Name);
            else
                return dstfilename;
        }

        /// <summary>
        /// Uploaduje obrázek na server (případně ho zmenší)
        /// </summary>
        /// <param name="upload">Uplodovaný soubor</param>
        /// <param name="prefix">Prefix uloženého Filename</param>
        /// <returns>Uložený Filename</returns>
        public static string UploadImage(HttpPostedFile upload, string prefix, int maxWidth, int maxHeight)
        {
            // Non-positive limits fall back to the MaxUploadImageWidth and MaxUploadImageHeight
            // settings. Images within both limits are saved byte for byte; larger ones are scaled
            // to fit and re-encoded in their original format. A leading "~" is removed from the
            // returned path, which, unlike UploadFile's result, has no "#name" suffix.
            if(maxHeight <=0)
                maxHeight = Settings.AsInt32(CMSSettings.SettingsType.MaxUploadImageHeight);
            if(maxWidth <=0)
                maxWidth = Settings.AsInt32(CMSSettings.SettingsType.MaxUploadImageWidth);
            string dstfilename = GetUploadFileName(prefix, upload.FileName);
            string fullpath = HttpContext.Current.Server.MapPath(dstfilename);
            Image im = Image.FromStream(upload.InputStream);
            // RawFormat is captured before ResizeImage replaces im, because a newly created bitmap
            // reports MemoryBmp as its format.
            ImageFormat fmt = im.RawFormat;
            if (im.Height > maxHeight || im.Width > maxWidth)
            {
                im = ResizeImage(im, maxWidth, maxHeight);
                if (im != null)
                {
                    im.Save(fullpath, fmt);
                    if (dstfilename.StartsWith("~"))
                        dstfilename = dstfilename.Substring(1);
                    return dstfilename;
                }
            }
            else
            {
                upload.SaveAs(fullpath);
                if (dstfilename.StartsWith("~"))
                    dstfilename = dstfilename.Substring(1);
                return dstfilename;
            }
            return "";
        }

        /// <summary>
        /// Resizes the image file.
        /// </summary>
        /// <param name="sourceImg">Source image</param>
        /// <param name="imgWidth">Width of the img.</param>
        /// <param name="imgHeight">Height of the img.</param>
        /// <returns>Resized source image</returns>
        public static Image ResizeImage(Image sourceImg, int imgWidth, int imgHeight)
        {
            try
            {
                // Never enlarges: each target dimension is first clamped to the source. The width
                // is fitted first and the height derived from it; if that height is too tall, the
                // height wins. Example: 2000x1000 into 800x600 gives 800x400. For 1000x2000 into
                // 800x600, h=1600 exceeds 600, so the result is 300x600. decimal arithmetic keeps
                // the ratio from truncating to zero.
                if (sourceImg.Width <= imgWidth)
                    imgWidth = sourceImg.Width;
                if (sourceImg.Height <= imgHeight)
                    imgHeight = sourceImg.Height;
                int w = imgWidth;
                int h = (int)((decimal)sourceImg.Height * ((decimal)imgWidth / (decimal)sourceImg.Width));
                if (h > imgHeight)
                {
                    h = imgHeight;
                    w = (int)((decimal)sourceImg.Width * ((decimal)imgHeight / (decimal)sourceImg.Height));
                }

                // new Bitmap(w, h) defaults to 32-bit ARGB, so clearing to Transparent keeps
                // transparency wherever the drawn image does not cover it.
                Bitmap thumb = new Bitmap(w, h); 

                    using (Graphics graphic = Graphics.FromImage(thumb))
                    {
                        graphic.Clear(Color.Transparent); 

                        graphic.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        graphic.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        graphic.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        graphic.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

                        using (ImageAttributes imageAttributes = new ImageAttributes())
                        {
                            // TileFlipXY mirrors edge pixels for the bicubic samples taken beyond
                            // the border. This avoids a faint dark or transparent rim along the
                            // edges.
                            imageAttributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);

                            graphic.DrawImage(sourceImg, new Rectangle(0, 0, w, h), 0, 0, sourceImg.Width, sourceImg.Height, GraphicsUnit.Pixel, imageAttributes);
                        }
                    }
                    return thumb;
            }
            catch (Exception ex)
            {
                // ThrowException logs ex and throws a new exception whose message ends with
                // ex.Message, so callers receive an exception from this point.
                ThrowException("Chyba resize obrázku", ex);
                return null;
            }
        }


        /// <summary>
        /// Dohledá fyzický soubor obrázku; když neexistuje, použije prázdný obrázek
        /// </summary>
        /// <param name="imgUrl">URL obrázku</param>
        /// <param name="imgFile">Nalezená fyzická cesta</param>
        private static void getImageFile(ref string imgUrl, ref string imgFile)
        {
            // Removes the "#original name" suffix that UploadFile appends.
            if (imgUrl.Contains("#"))
                imgUrl = imgUrl.Substring(0, imgUrl.IndexOf("#"));

            imgFile = imgUrl;
            // Tries three locations in order: the string as a physical path, MapPath of it, and
            // MapPath of the application path plus the string with a leading slash. MapPath throws
            // on invalid or foreign paths. The catch then keeps the raw string, so the blank-image
            // fallback below applies.
            try
            {
                if (!File.Exists(imgFile))
                    imgFile = HttpContext.Current.Server.MapPath(imgUrl);
                if (!File.Exists(imgFile))
                {
                    if (!imgUrl.StartsWith("/"))
                        imgFile = "/" + imgUrl;
                    else
                        imgFile = imgUrl;
                    imgFile = HttpContext.Current.Request.ApplicationPath + imgFile;
                    imgFile = HttpContext.Current.Server.MapPath(imgFile.Replace("//", "/"));
                }

            }
            catch
            {
                imgFile = imgUrl;
            }

            //when the original file not exists -> show default blank image
            if (!File.Exists(imgFile))
            {
                // Renaming imgUrl makes getCacheUrl name the cache file after blank.jpg. Every
                // missing image of the same size therefore shares one cached placeholder.
                imgUrl = "blank.jpg";
                // Fallback order: /AdminTemplates/blank.jpg, then blank.jpg in the image cache
                // folder. If neither exists, the embedded resource is written to the cache folder
                // for later calls.
                imgFile = HttpContext.Current.Server.MapPath("/AdminTemplates/blank.jpg");
                if (!File.Exists(imgFile))
                    imgFile = HttpContext.Current.Server.MapPath(ImageCachePath + "/blank.jpg");
                if (!File.Exists(imgFile))
                {
                    // Copies the embedded StormCMS.blank.jpg in 256-byte chunks. GetResourceStream
                    // throws if no loaded assembly contains it.
                    using (Stream input = GetResourceStream(typeof(CMSResources), "StormCMS.blank.jpg"))
                    {
                        using (Stream output = File.OpenWrite(imgFile))
                        {
                            int bufferSize = 256;
                            byte[] buffer = new byte[bufferSize];
                            int bytesRead = input.Read(buffer, 0, bufferSize);
                            while (bytesRead > 0)
                            {
                                output.Write(buffer, 0, bytesRead);
                                bytesRead = input.Read(buffer, 0, bufferSize);
                            }
                            output.Close();
                            input.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flattens the source path into one file name in the cache folder. Spaces, slashes,
        /// backslashes and colons become underscores and the name is lowercased. Size and suffix
        /// are appended, followed by the original extension in its original case. Example:
        /// "/files/art/A b.JPG" at 200x100 gives "~/cache/img/_files_art_a_b.jpg_200_100.JPG".
        /// </summary>
        private static string getCacheUrl(string imgUrl, int imgWidth, int imgHeight, string suffix)
        {
            string ext = Path.GetExtension(imgUrl);
            string img = imgUrl;
            img = img.Replace(" ", "_").Replace("/", "_").Replace("\\", "_").ToLower().Replace(":", "_") + "_" + imgWidth.ToString() + "_" + imgHeight.ToString() + suffix + ext;
            // Two passes collapse runs of up to four underscores. Removing "~" keeps a tilde from
            // a "~/" path out of the name.
            img = img.Replace("__", "_").Replace("__", "_").Replace("~", "");
            return (ImageCachePath + "/" + img).Replace("//", "/");
        }

        /// <summary>
        /// These overloads default to no explicit watermark, no oversize and a size-based cache
        /// name.
        /// </summary>
        public static string GetCachedImageURL(string imgUrl, int imgWidth, int imgHeight, string watermark)
        {
            return GetCachedImageURL(imgUrl, imgWidth, imgHeight, watermark, false, null);
        }

        public static string GetCachedImageURL(string imgUrl, int imgWidth, int imgHeight)
        {
            return GetCachedImageURL(imgUrl, imgWidth, imgHeight, "");
        }

        /// <summary>
        /// Creates missing ancestors from the root down before the directory itself.
        /// DirectoryInfo.Create does nothing for a directory that already exists.
        /// </summary>
        private static void createDir(DirectoryInfo di)
        {
            if (di.Parent != null && !di.Parent.Exists)
                createDir(di.Parent);
            di.Create();                
        }


        public static string GetCachedImageURL(string imgUrl, int imgWidth, int imgHeight, string watermark, bool oversize)
        {
            return GetCachedImageURL(imgUrl, imgWidth, imgHeight, watermark, oversize, null);
        }

        /// <summary>
        /// Vrací cachovanou URL adresu obrázku
        /// </summary>
        /// <param name="imgUrl">Původní URL</param>
        /// <param name="imgWidth">Šířka nového obrázku</param>
        /// <param name="imgHeight">Výška nového obrázku</param>
        /// <param name="watermark">Watermark text</param>
        /// <returns>Cachovaná URL nebo 'Default.aspx', když není k dispozici session</returns>
        public static string GetCachedImageURL(string imgUrl, int imgWidth, int imgHeight, string watermark, bool oversize, string niceUrl)
        {
            // Pipeline: resolve the source or the blank placeholder and derive the cache path.
            // Reuse the cached file if it is newer than the source. Otherwise load the source,
            // optionally enlarge the target for oversize, resize, add a watermark and save as
            // JPEG. Without a session this returns "Default.aspx" instead of an image URL.
            if (HttpContext.Current == null || HttpContext.Current.Session == null)
                return "Default.aspx";

            string imgFile = "";
            getImageFile(ref imgUrl, ref imgFile);

            // A given niceUrl names the cache file directly; that name contains neither the size
            // nor the oversize flag.
            string cacheUrl = ImageCachePath + "/" + niceUrl;
            if (string.IsNullOrEmpty(niceUrl))
                cacheUrl = getCacheUrl(imgUrl, imgWidth, imgHeight, oversize ? "_oversize" : "");

            string cachedFile = HttpContext.Current.Server.MapPath(cacheUrl);

            //zajisteni existence adresare cache obrazku
            FileInfo fi = new FileInfo(cachedFile);
            // Save below needs the cache folder to exist, including any subfolders named in
            // niceUrl.
            createDir(fi.Directory);

            // The returned URL uses the application path instead of "~", and the doubled slash of
            // a root application is collapsed.
            cacheUrl = cacheUrl.Replace("~", HttpContext.Current.Request.ApplicationPath).Replace("//", "/");
            string cdn;
            if(!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["ImageCDN"]))
            {
                cdn = WebConfigurationManager.AppSettings["ImageCDN"];
                // With web.config "ImageCDN" set, the URL gets that value as a prefix, with a
                // slash added only if the path lacks one. The file is still written to the local
                // cache path.
                cacheUrl = string.Format(cacheUrl.StartsWith("/") ? "{0}{1}" : "{0}/{1}", cdn, cacheUrl);
            }

            // A cached file is reused only if it was written after the source last changed;
            // otherwise it is deleted and rebuilt. The returned URL is lowercased.
            if (File.Exists(cachedFile))
            {
                if (File.GetLastWriteTime(cachedFile) > File.GetLastWriteTime(imgFile))
                    return cacheUrl.ToLower();
                else
                    File.Delete(cachedFile);
            }

            // If the source is still missing after the placeholder fallback, the caller gets a
            // message text instead of a URL.
            if (!File.Exists(imgFile))
                return "file not found: " + imgUrl;

            Image im = null;
            try
            {
                // The pixels are copied into a new Bitmap inside a using block. This releases at
                // once the handle that Image.FromFile holds on the source file.
                using (Image source = Image.FromFile(imgFile))
                    im = new Bitmap(source);
                //original, desired image size
                if (oversize)
                {
                    // Oversize enlarges one target side so the result covers the box instead of
                    // fitting inside it. Example: 1600x900 (ratio 1.78) into 400x400 (ratio 1.0)
                    // gives a target width of 711, and ResizeImage then produces 711x399 after
                    // truncation.
                    double ratioOrig, ratioDest;
                    ratioOrig = (double)im.Width / (double)im.Height;
                    ratioDest = (double)imgWidth / (double)imgHeight;
                    if (ratioOrig > ratioDest)
                        imgWidth = (int)(imgHeight * ratioOrig);
                    else
                        imgHeight = (int)(imgWidth / ratioOrig);
                }

                // Disposes the full-size bitmap once the thumbnail exists; im then holds the new
                // image.
                using (Image original = im)
                    im = ResizeImage(original, imgWidth, imgHeight);

                int minimageWaterMarkSize = 400;
                // Automatic text watermark. It applies only when the caller passed null or "",
                // Watermark.Text is set, and the resized image exceeds Watermark.MinSize (default
                // 400 px) in width or height. Passing "none" skips both automatic watermarks and
                // the drawing step.
                if (string.IsNullOrEmpty(watermark) && watermark != "none" && !string.IsNullOrEmpty(Settings["Watermark.Text"]))
                {
                    if (!string.IsNullOrEmpty(Settings["Watermark.MinSize"]))
                        minimageWaterMarkSize = Convert.ToInt32(Settings["Watermark.MinSize"]);

                    if (im.Width > minimageWaterMarkSize || im.Height > minimageWaterMarkSize)
                        watermark = Settings["Watermark.Text"];

                }
                // Automatic image watermark, signalled internally by a single space. A text
                // watermark chosen above takes precedence. MinSize is read only in the text
                // branch, so without Watermark.Text this test uses 400.
                if (string.IsNullOrEmpty(watermark) && !string.IsNullOrEmpty(Settings["Watermark.Image"]))
                {
                    if (im.Width > minimageWaterMarkSize || im.Height > minimageWaterMarkSize)
                        watermark = " ";
                }
                //zajisteni watermarku
                if (!string.IsNullOrEmpty(watermark) && watermark != "none")
                {
                    Graphics gr = System.Drawing.Graphics.FromImage(im);
                    int w = im.Width;
                    int h = im.Height;

                    // The watermark image keeps its pixel size unless the result came out narrower
                    // than requested. Example: asking for 800 px and getting 400 px scales it by
                    // 400/800 = 0.5. Watermark.Position picks a corner or edge; any other value
                    // centres it.
                    if (watermark == " " && !string.IsNullOrEmpty(Settings["Watermark.Image"]))
                    {
                        using (Image img = Image.FromFile(HttpContext.Current.Server.MapPath(Settings["Watermark.Image"])))
                        {
                            float wi = img.Width;
                            float hi = img.Height;
                            if (imgWidth > w)
                            {
                                float scale = ((float)w / (float)imgWidth);
                                wi = wi * scale;
                                hi = hi * scale;
                            }
                            switch (Settings["Watermark.Position"].ToLower())
                            {
                                case "top":
                                    gr.DrawImage(img, w / 2 - wi / 2, 0, wi, hi);
                                    break;
                                case "topleft":
                                    gr.DrawImage(img, 0, 0, wi, hi);
                                    break;
                                case "bottom":
                                    gr.DrawImage(img, w / 2 - wi / 2, h - hi, wi, hi);
                                    break;
                                case "bottomleft":
                                    gr.DrawImage(img, 0, h - hi, wi, hi);
                                    break;
                                case "bottomright":
                                    gr.DrawImage(img, w - wi, h - hi, wi, hi);
                                    break;
                                default:
                                    gr.DrawImage(img, w / 2 - wi / 2, h / 2 - hi / 2, wi, hi);
                                    break;
                            }
                        }
                    }
                    else
                    {
                        StringFormat drawFormat = new StringFormat();
                        drawFormat.Alignment = StringAlignment.Center;

                        // Text watermark: bold Arial sizes are tried from 64 down, and the first
                        // whose measured width is below the image width is used. If none fits, the
                        // 4-point font remains. Watermark.FontScale then multiplies that size, so
                        // scaled text may exceed the width.
                        int[] sizes = new int[] { 64, 48, 32, 24, 20, 16, 14, 12, 10, 8, 6, 4 };
                        Font font = null;
                        System.Drawing.SizeF strSize = new SizeF();
                        for (int i = 0; i < sizes.Length; i++)
                        {
                            font = new Font("arial", sizes[i], FontStyle.Bold);
                            strSize = gr.MeasureString(watermark, font);
                            if ((ushort)strSize.Width < (ushort)w)
                                break;
                        }
                        if (!string.IsNullOrEmpty(Settings["Watermark.FontScale"]))
                        {
                            font = new Font("arial", font.Size * (float)Convert.ToDouble(Settings["Watermark.FontScale"]), FontStyle.Bold);
                            strSize = gr.MeasureString(watermark, font);
                        }

                        // The default placement is vertically centred. With h = 300 and a text
                        // height of 40, y = 150 and textY = 300 - 150 - 20 = 130.
                        int y = h / 2;
                        float textY = h - y - strSize.Height /2; 
                        float textX = w / 2;
                        // The background box is 10% larger than the measured text in both
                        // directions.
                        float backScale = 1.10F;
                        RectangleF backrect = new RectangleF(0, 0, strSize.Width * backScale, strSize.Height * backScale);
                        // textX is the alignment anchor for DrawString: Center at w/2, Near at 0,
                        // Far at w. The top and bottom cases change only the vertical position.
                        if (!string.IsNullOrEmpty(Settings["Watermark.Position"]))
                        {
                            switch (Settings["Watermark.Position"].ToLower())
                            {
                                case "top":
                                    textY = 0;
                                    backrect.Location = new PointF((textX - strSize.Width / 2 * backScale), 0);
                                    break;
                                case "topleft":
                                    textY = 0;
                                    drawFormat.Alignment = StringAlignment.Near;
                                    textX = 0;
                                    break;
                                case "bottom":
                                    textY = (h - strSize.Height * backScale);
                                    break;
                                case "bottomleft":
                                    textY = (h - strSize.Height * backScale);
                                    drawFormat.Alignment = StringAlignment.Near;
                                    textX = 0;
                                    backrect.Location = new PointF(0, textY);
                                    break;
                                case "bottomright":
                                    textY = (h - strSize.Height * backScale);
                                    drawFormat.Alignment = StringAlignment.Far;
                                    textX = w;
                                    backrect.Location = new PointF(textX - strSize.Width * backScale, textY);
                                    break;
                                default:
                                    backrect.Location = new PointF((textX - strSize.Width / 2 * backScale), textY);
                                    break;
                            }
                        }

                        // Both brushes are about 40% opaque (alpha 100 of 255). The black copy,
                        // offset one pixel under the white text, gives a shadow that stays visible
                        // on both light and dark images.
                        SolidBrush blackBrush = new SolidBrush(Color.FromArgb(100, 0, 0, 0));
                        SolidBrush whiteBrush = new SolidBrush(Color.FromArgb(100, 255, 255, 255));

                        // Any non-empty Watermark.Background value draws the translucent black box
                        // behind the text.
                        if (!string.IsNullOrEmpty(Settings["Watermark.Background"]))
                        {
                            gr.FillRectangle(blackBrush, backrect);
                        }
                        gr.DrawString(watermark, font, blackBrush, new PointF(textX + 1, textY + 1), drawFormat);
                        gr.DrawString(watermark, font, whiteBrush, new PointF(textX , textY), drawFormat);
                    }
                    gr.Dispose();
                }

                // JPEG quality defaults to 75 and is replaced by the ImageQuality setting whenever
                // Settings is available. Convert.ToInt64 throws on a non-numeric value, and the
                // catch below then returns the notfound image.
                EncoderParameters ep = new EncoderParameters(1);
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 75L);

                if (Settings != null)
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, Convert.ToInt64(Settings[CMSSettings.SettingsType.ImageQuality]));

                // Looks up the JPEG encoder by MIME type, so cache files hold JPEG data whatever
                // extension their name carries.
                ImageCodecInfo ici = null;
                ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
                for (int i = 0; i < encoders.Length; i++)
                {
                    if (encoders[i].MimeType == "image/jpeg")
                    {
                        ici = encoders[i];
                        break;
                    }
                }

                //save image
                im.Save(cachedFile, ici, ep);
            }
            catch (Exception ex)
            {
                // Any failure is logged and the URL for "notfound" at the same size is returned.
                // That path does not exist, so getImageFile substitutes the blank placeholder.
                LogException(new Exception("Chyba obrázku: '" + imgFile + "'", ex));
                return GetCachedImageURL("notfound", imgWidth, imgHeight);
            }
            finally
            {
                // Disposes the working image on every path; the saved cache file is not affected.
                if (im != null)
                    im.Dispose();
            }
            return cacheUrl.ToLower();
        }

        /// <summary>
        /// The cache file is named after niceUrl. A null watermark lets the automatic watermarks
        /// apply.
        /// </summary>
        public static string GetCachedImageNiceURL(string imgUrl, string niceUrl, int imgWidth, int imgHeight, string watermark = null)
        {
            return GetCachedImageURL(imgUrl, imgWidth, imgHeight, watermark, false, niceUrl);
        }

        /// <summary>
        /// The cached text of a file, together with the write time the file had when it was read.
        /// </summary>
        private class cachedFile
        {
            public string content;
            public DateTime lastEdit;
        }
        /// <summary>
        /// Keyed by resolved physical path and guarded by locking on the list itself. Nothing here
        /// removes entries, so every distinct file read with caching stays in memory.
        /// </summary>
        private static SortedList<string, cachedFile> fileCache = new SortedList<string,cachedFile>();
        public static string GetFileContent(string fileUrl, bool allowCache)
        {
            string result = "";
            // Setting web.config "DisableFileCache" to true turns the cache off for every caller.
            if (WebConfigurationManager.AppSettings["DisableFileCache"] != null && WebConfigurationManager.AppSettings["DisableFileCache"].ToLower() == "true")
                allowCache = false;
            
            //when file doesn't exist check virtual path provider
            if (!File.Exists(fileUrl))
            {
                // A CMS virtual file supplies its own physical file name; any other path is mapped
                // with MapPath.
                System.Web.Hosting.VirtualFile vf =  System.Web.Hosting.HostingEnvironment.VirtualPathProvider.GetFile(fileUrl);
                if (vf is CMSVirtualFile)
                    fileUrl = ((CMSVirtualFile)vf).FileName;
                else
                {
                    fileUrl = HttpContext.Current.Server.MapPath(fileUrl);
                }
            }

            // A file that still does not exist yields an empty string.
            if (File.Exists(fileUrl))
            {
                cachedFile cf = null;

                if (allowCache)
                {
                    lock (fileCache)
                    {
                        // A cache hit counts only while the file's last write time is not newer
                        // than the stored one.
                        if (fileCache.ContainsKey(fileUrl))
                        {
                            //try to get cache
                            cf = fileCache[fileUrl];
                            if (File.GetLastWriteTime(fileUrl) <= cf.lastEdit)
                                return cf.content;
                        }
                        else
                        {
                            // A new entry is registered empty, with lastEdit still
                            // DateTime.MinValue. A concurrent caller that finds it sees the file
                            // as newer and rereads it rather than returning empty content.
                            cf = new cachedFile();
                            fileCache.Add(fileUrl, cf);
                        }
                    }
                }

                // FileShare ReadWrite and Delete let other processes edit or replace the file
                // while it is being read.
                using (Stream s = new FileStream(fileUrl, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    using (StreamReader reader = new StreamReader(s))
                    {
                        result = reader.ReadToEnd();
                    }
                }
                // The entry is filled outside the lock, with the write time read after the
                // content.
                if (allowCache && cf != null)
                {
                    cf.content = result;
                    cf.lastEdit = File.GetLastWriteTime(fileUrl);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the whole resource as text. StreamReader honours a byte-order mark and otherwise
        /// reads UTF-8.
        /// </summary>
        public static string GetResource(Type t, string resourceName)
        {
            using (Stream stream = GetResourceStream(t, resourceName))
            {
                if (stream == null)
                    throw new Exception("Nemohu najít resource '" + resourceName + "' v Assembly: " + t.Assembly.FullName);

                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public static Stream GetResourceStream(Type t, string resourceName)
        {
            return GetResourceStream(t, resourceName, true);
        }

        /// <summary>
        /// Searches the assembly of t, or the executing assembly when t is null, then every loaded
        /// assembly in AppDomain order. Dynamic assemblies are skipped because they do not support
        /// manifest resources. The name is the full manifest name, e.g. "StormCMS.blank.jpg". The
        /// caller disposes the stream; with throwException false a miss returns null.
        /// </summary>
        public static Stream GetResourceStream(Type t, string resourceName, bool throwException)
        {
            Stream stream = null;
            Assembly assembly = null;

            if (t == null)
                assembly = Assembly.GetExecutingAssembly();
            else
                assembly = t.Assembly;

            stream = assembly.GetManifestResourceStream(resourceName);

            if (stream == null)
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.IsDynamic)
                        continue;
                    stream = a.GetManifestResourceStream(resourceName);
                    if (stream != null)
                        break;
                }
            }

            if (stream == null && throwException)
                throw new Exception("Nemohu najít resource '" + resourceName + "' v Assembly: " + assembly.FullName);

            return stream;
        }

        /// <summary>
        /// Odhlášení uživatele
        /// </summary>
        public static void Logout()
        {
            // Logs the logout when the Debug setting is "true" or web.config LogUsers is "true".
            if (Settings[CMSSettings.SettingsType.Debug].ToUpper() == "TRUE" || WebConfigurationManager.AppSettings["LogUsers"] == "true")
            {
                if (EvnoTia.StormSystem.LoggedUser != null)
                    EvnoTia.StormSystem.LogMessage(LogType.Info, "Odhlášen uživatel '" + EvnoTia.StormSystem.LoggedUser.UserName + "'", "");
            }
            // The user object is cleared before Abandon, so code later in this request already
            // sees no user; Abandon itself takes effect at the end of the request. The after-login
            // event then fires with nobody logged in.
            HttpContext.Current.Session["LoggedUserObject"] = null;
            HttpContext.Current.Session.Abandon();
            EvnoTia.StormSystem.InvokeAfterLogin(StormCMSSystem.Current);
        }
        /// <summary>
        /// Přihlášení uživatele
        /// </summary>
        /// <param name="username">UserName</param>
        /// <param name="password">Password</param>
        /// <returns>True: přihlášení proběhlo v pořádku, false: přihlášení uživatele se nezdařilo</returns>
        public static bool Login(string username, string password, UserStore store)
        {
            // Checks credentials in the chosen store and, on success, stores the user object in
            // the session under "LoggedUserObject". Returns false for an unknown name, a wrong
            // password or a disabled account.
            ISelect res;
            DObject user;
            switch (store)
            {
                case UserStore.Storm:
                    res = EvnoTia.StormSystem.Binder["SD21_User"];
                    // Names match case-insensitively, ignoring surrounding spaces. With several
                    // matches the first row is used.
                    res = res.Where("upper(LTRIM(RTRIM(SD21_UserName)))={0}", username.Trim().ToUpper());
                    if (res.Objects.Count > 0)
                    {
                        user = res.Objects[0];
                        // The disabled flag is read only if the SD21_LoginDisabled column exists,
                        // so databases without it still allow logins.
                        if (user.PropertyByName("SD21_LoginDisabled", false, false) != null && user["LoginDisabled"].AsBoolNullFalse)
                            return false;
                        // The typed password is encrypted with the same GlobalLib routine and
                        // compared with the stored value as text.
                        string pass = GlobalLib.SecurityCrypt.EncryptText(password);
                        if (user["Password"].AsStringN == pass)
                        {
                            CMSUserInfo info = new CMSUserInfo(user);
                            // The session is set before InvokeAfterLogin, so event handlers see
                            // the new user through LoggedUser.
                            HttpContext.Current.Session["LoggedUserObject"] = info;
                            EvnoTia.StormSystem.InvokeAfterLogin(StormCMSSystem.Current);
                            try
                            {
                                // Any failure of the last-login update is swallowed, so it cannot
                                // turn a valid login into a failed one.
                                user.Binder.ExecSql("update SD21_User set SD21_LastLogin=getdate() where SD21_id={0}", false, user.PrimaryKey);
                            }
                            catch
                            {
                            }
                            // A user without a contact gets one created from the lowercased user
                            // name and a fixed domain, linked to the user through SD21_id.
                            // AddContact returns null on failure, and then no link is made.
                            if (info.Contact == null)
                            {
                                info.Contact = AddContact(info.UserName.ToLower() + "@contacts.example", "", false);
                                if (info.Contact != null)
                                {
                                    info.Contact["SD21_id"].Value = info.PrimaryKey;
                                    info.Contact.Save();
                                }
                            }
                            if (Debug)
                                EvnoTia.StormSystem.LogMessage(LogType.Info, "Přihlášen uživatel '" + EvnoTia.StormSystem.LoggedUser.UserName + "'",
                                    "Page: '" + HttpContext.Current.Request.Url.ToString() + "'");

                            // Resets the output-cache marker after a successful login against the
                            // CMS user store.
                            ClearOutputCache();
                            return true;
                        }
                    }
                    break;
                case UserStore.Yaf:
                    // Forum users match by uppercased name without trimming. The password is
                    // encoded with the row's PasswordFormat and PasswordSalt before the
                    // comparison. This branch creates no contact and does not clear the output
                    // cache.
                    res = EvnoTia.StormSystem.Binder["yaf_prov_Membership"];
                    res = res.Where("upper(Username)={0}", username.ToUpper());
                    if (res.Objects.Count > 0)
                    {
                        user = res.Objects[0];
                        string pass = YafUser.EncodeString(password, user["PasswordFormat"].AsInt32N, user["PasswordSalt"].AsStringN, true, false, "None", "", false);
                        if (user["Password"].AsStringN == pass)
                        {
                            HttpContext.Current.Session["LoggedUserObject"] = new YafUser(res.Objects[0]);
                            EvnoTia.StormSystem.InvokeAfterLogin(StormCMSSystem.Current);
                            if (Debug)
                                EvnoTia.StormSystem.LogMessage(LogType.Info, "Přihlášen uživatel '" + EvnoTia.StormSystem.LoggedUser.UserName + "'",
                                    "Page: '" + HttpContext.Current.Request.Url.ToString() + "'");
                            return true;
                        }
                    }
                    break;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Prepends the HTML-encoded message and "&lt;br /&gt;" to a per-session StringBuilder,
        /// newest first. Before inserting, text beyond 1048576 characters is cut, so the log can
        /// exceed that limit by one message. Any failure, such as no session or a wrong stored
        /// type, resets the log to null.
        /// </summary>
        public static void LogToSession(string msg)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                if (HttpContext.Current.Session["DebugLog"] != null)
                    sb = (StringBuilder)HttpContext.Current.Session["DebugLog"];
                else
                    HttpContext.Current.Session["DebugLog"] = sb;

                int maxSize = 1048576;
                while (sb.Length > maxSize)
                    sb.Remove(maxSize, sb.Length - maxSize);

                sb.Insert(0, string.Format("{0} <br />\n", HttpUtility.HtmlEncode(msg)));
            }
            catch
            {
                if(HttpContext.Current != null && HttpContext.Current.Session != null)
                    HttpContext.Current.Session["DebugLog"] = null;
            }
        }

        /// <summary>
        /// Vyhazuje aplikační chybu (s logováním předešlé chyby ex)
        /// </summary>
        /// <param name="msg">Chybová hláška</param>
        /// <param name="ex">Exception</param>
        public static void ThrowException(string msg, Exception ex = null)
        {
            // Always throws. ex is logged, and its message is appended without a separator: "Chyba
            // resize obrázku" + "Out of memory." gives "Chyba resize obrázkuOut of memory.". ex is
            // not attached as the inner exception.
            if (ex != null)
            {
                msg += ex.Message;
                LogException(ex);
            }
            throw new Exception(msg);
        }

        /// <summary>
        /// Zaloguje (zaznamená) chybu
        /// </summary>
        /// <param name="ex">Chyba</param>
        public static void LogException(Exception ex)
        {
            // Writes an error entry with request details, the logged user and the whole
            // inner-exception chain, and hands the exception to LoggedExceptions. Repeated
            // missing-file HttpExceptions and ThreadAbortExceptions are instead folded into the
            // newest event-log row with the same message.
            try
            {
                string detail = "";

                // && binds tighter than ||. This reads as: an HttpException whose message contains
                // "file" and ends with "does not exist.", or a ThreadAbortException.
                if (ex is HttpException && (ex.Message.ToLower().Contains("file") && ex.Message.ToLower().EndsWith("does not exist.")) ||
                    ex is System.Threading.ThreadAbortException)
                {
                    if (EvnoTia.StormSystem.Binder != null && EvnoTia.StormSystem.Binder.Definition.DefinitionByName("S002_EventLog", true, false) != null)
                    {
                        // The message is used as a LIKE pattern, so % or _ in it act as wildcards.
                        ISelect log = EvnoTia.StormSystem.Binder["S002_EventLog"].Where("S002_Message LIKE {0}", ex.Message).Order("S002_Date DESC");
                        if (log.Objects.Count > 0)
                        {
                            DObject obj = log.Objects[0];
                            obj["Date"].Value = DateTime.Now;
                            detail = obj["Detail"].AsStringN;
                            if (detail.StartsWith("Repeated ("))
                            {
                                int count = 2;
                                try
                                {
                                    // Parses the count between "Repeated (" (10 characters) and
                                    // "x)": "Repeated (3x)..." becomes 4, and an unparsable count
                                    // keeps 2. The rest of the detail, from the first line break
                                    // on, is kept.
                                    count = Convert.ToInt32(detail.Substring(10, detail.IndexOf("x)") - 10)) + 1;
                                }
                                catch
                                {
                                }
                                detail = string.Format("Repeated ({0}x){1}", count, detail.Substring(detail.IndexOf(Environment.NewLine)));
                            }
                            else
                            {
                                // A row seen once gets the header "Repeated (2x)" above its
                                // original detail.
                                detail = "Repeated (2x)" + Environment.NewLine + detail;
                            }
                            obj["Detail"].Value = detail;
                            obj.Save();
                            // Returning here skips both the new log entry and LoggedExceptions.
                            return;
                        }
                    }
                }

                // Request details are added only inside a request.
                if (HttpContext.Current != null && HttpContext.Current.Request != null)
                {
                    detail = detail + "URL: " + HttpContext.Current.Request.Url.ToString() + Environment.NewLine;
                    if (HttpContext.Current.Request.UrlReferrer != null)
                        detail += "URL Referrer: " + HttpContext.Current.Request.UrlReferrer.ToString() + Environment.NewLine;
                    detail = detail + "Client IP: " + HttpContext.Current.Request.UserHostAddress;
                }
                if (EvnoTia.StormSystem.LoggedUser != null)
                {
                    detail += "Logged user: " + EvnoTia.StormSystem.LoggedUser.FullName + Environment.NewLine;
                }
                string msg = "Exception: (" + ex.GetType().Name + ") " + ex.Message + Environment.NewLine +
                    "StackTrace: " + ex.StackTrace;
                Exception innerEx = ex;
                while (innerEx.InnerException != null)
                {
                    innerEx = innerEx.InnerException;
                    msg += Environment.NewLine + "Inner exception: " + innerEx.Message + Environment.NewLine +
                        "StackTrace: " + innerEx.StackTrace + Environment.NewLine;
                }
                EvnoTia.StormSystem.LogMessage(LogType.Error, ex.Message, detail + msg);

                LoggedExceptions.AddException(ex);
            }
            catch(Exception ex2)
            {
                // Errors while logging are swallowed, so LogException does not throw into its
                // callers.
                ex2.GetBaseException();
            }
        }

        /// <summary>
        /// Kontrola přihlášení uživatele (když uživatel není přihlášen, redirect na masku pro přihlášení)
        /// </summary>
        /// <param name="context">Aktuální context</param>
        public static void CheckLogin(HttpContext context, bool redirectToLogin)
        {
            // Does nothing when a user is logged in or when the request is already the login page.
            if (EvnoTia.StormSystem.LoggedUser == null)
            {
                if (!context.Request.RawUrl.ToLower().Contains("dsystem.aspx?cm_action=login"))
                {
                    // web.config "AutoLogin" holds a user key, which is loaded from SD21_User and
                    // stored as the session user. Only design version 3 is handled; other versions
                    // throw through ThrowException.
                    if (WebConfigurationManager.AppSettings["AutoLogin"] != null)
                    {
                        switch (StormCMSSystem.Current.systemDesignVersion)
                        {
                            case 3:
                                DObject user = EvnoTia.StormSystem.Binder.GetObject("SD21_User", WebConfigurationManager.AppSettings["AutoLogin"]);
                                if (user != null)
                                {
                                    HttpContext.Current.Session["LoggedUserObject"] = new EvnoTia.StormUserInfo(user);
                                    // Here the after-login event receives the user row, whereas
                                    // Login passes the system instance.
                                    EvnoTia.StormSystem.InvokeAfterLogin(user);
                                }
                                break;
                            default:
                                StormCMSSystem.ThrowException(string.Format("Nepodporovaná verze designu (verze: {0})", StormCMSSystem.Current.systemDesignVersion), null);
                                return;
                        }
                    }
                    // Redirects only if auto-login left nobody logged in and the caller asked for
                    // it. Response.Redirect(url) ends the response with a ThreadAbortException.
                    if (EvnoTia.StormSystem.LoggedUser == null && redirectToLogin)
                        context.Response.Redirect("DSystem.aspx?cm_action=login");
                }
            }
        }

        /// <summary>
        /// Vrací, zda aktuální uživatel má práva k definovanému kontextu (a DObject)
        /// </summary>
        /// <param name="obj">Objekt</param>
        /// <param name="objectName">Jméno objektu (module menu item, gallery item apod.)</param>
        /// <param name="moduleKey">Aktuální modulekey</param>
        /// <returns>True: má práva ke kontextu, false: nemá přihlášený uživatel práva (nebo není přihlášení)</returns>
        public static bool HasEditorRights(DObject obj, string objectName, string moduleKey)
        {
            bool ret = false;
            // Rights are tried from broad to narrow until one grants both Read and Write. The
            // order is membership in Managers or Administrators, rights on obj, on objectName
            // filtered by module key, on objectName, and on "*". For a WM01_Menu object, rights on
            // it or any parent menu are checked last. Anonymous users get false unless
            // OnGetUserRights overrides.
            if (EvnoTia.StormSystem.LoggedUser != null)
            {
                if (LoggedUser.IsInGroup("Managers", false) || LoggedUser.IsInGroup("Administrators", false))
                    ret = true;
                else
                {
                    IRights rights = null;
                    if (obj != null)
                    {
                        rights = EvnoTia.StormSystem.LoggedUser.GetRights(obj, true);
                        if (rights.Read == RightsType.Allow && rights.Write == RightsType.Allow)
                            ret = true;
                    }

                    if (!ret)
                    {
                        // Doubled braces produce literal ones. Example: objectName "WM02_Article"
                        // with module key "news" asks for WM02_Article$"{ModuleKey}"="news".
                        rights = EvnoTia.StormSystem.LoggedUser.GetRights(string.Format("{0}$\"{{ModuleKey}}\"=\"{1}\"", objectName, moduleKey), true);
                        if (rights.Read == RightsType.Allow && rights.Write == RightsType.Allow)
                            ret = true;
                        else
                        {
                            rights = EvnoTia.StormSystem.LoggedUser.GetRights(objectName, true);
                            if (rights.Read == RightsType.Allow && rights.Write == RightsType.Allow)
                                ret = true;
                            else
                            {
                                rights = EvnoTia.StormSystem.LoggedUser.GetRights("*", true);
                                if (rights.Read == RightsType.Allow && rights.Write == RightsType.Allow)
                                    ret = true;
                            }
                        }
                    }

                    //je to submenu?
                    if (!ret && obj != null && obj.Name == "WM01_Menu")
                    {
                        //over rights napric parenty
                        for (DObject subMenu = obj; subMenu != null; subMenu = subMenu["WM01_WM01_id"].LinkObject)
                        {
                            // Walks up through the WM01_WM01_id link until a menu without a
                            // parent. A "SUBMENU=<id>" right on any of these menus grants edit
                            // rights.
                            rights = EvnoTia.StormSystem.LoggedUser.GetRights(string.Format("SUBMENU={0}", subMenu.PrimaryKey), true);
                            if (rights.Read == RightsType.Allow && rights.Write == RightsType.Allow)
                            {
                                ret = true;
                                break;
                            }

                        }
                    }

                }

            }
            if (OnGetUserRights != null)
            {
                // The handler also runs for anonymous users, with id 0. The (int) cast unboxes, so
                // PrimaryKey must hold an int.
                int id = 0;
                if(LoggedUser != null)
                    id = (int)LoggedUser.PrimaryKey;
                UserRightsArgs rightsArgs = new UserRightsArgs(obj, objectName, moduleKey, id);
                OnGetUserRights(null, rightsArgs);

                // Only the Write right of the handler's result is consulted.
                switch (rightsArgs.Rights.Write)
                {
                    case RightsType.Allow:
                        ret = true;
                        break;
                    case RightsType.Deny:
                        ret = false;
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Gets information about a culture using a four-letter culture code as parameter.
        /// </summary>
        /// <param name="code">Four-letter code for a culture, e.g. cs-cz</param>
        /// <returns>Information about the culture</returns>
        public static CultureInfo GetCulture(string code)
        {
            // Takes a real culture name, without the site-code mapping that Culture applies; "cz"
            // is not translated here.
            return new CultureInfo(code);
        }

        public static string FormatControlId(string id)
        {
            // Example: "news list-1" becomes "newslist_1".
            return id.Replace("-", "_").Replace(" ", "");
        }

        public static bool CheckEmailValid(string Email)
        {
            return Regex.IsMatch(Email.ToLower(), ValidateEmailPattern);
        }
        public static string UrlW3C(string url)
        {
            // Existing "&amp;" entities are decoded first so they are not encoded twice.
            // "a=1&amp;b=2&c=3" becomes "a=1&amp;b=2&amp;c=3", and applying the method again gives
            // the same string.
            url = url.Replace("&amp;", "&");
            url = url.Replace("&", "&amp;");
            return url;
        }
        public static string HtmlW3C(string text)
        {
            // Unwraps any depth of "&amp;amp;…" before HtmlEncode: "&amp;amp;" becomes "&amp;",
            // then "&", then "&amp;" again. Ampersands therefore end up encoded once.
            while (text.Contains("&amp;"))
                text = text.Replace("&amp;", "&");
            return HttpContext.Current.Server.HtmlEncode(text);
        }

        #region url functions
        /// <summary>
        /// Vytvoří a vrací URL aktuální stránky se změněným parametrem
        /// </summary>
        /// <param name="change">Změní Url parametr (nebo added)</param>
        /// <param name="secure">Definuje, zda Url má být "secured" (pomocí parametru mac)</param>
        /// <param name="removeKeys">Seznam parametrů odstraněných z URL</param>
        /// <returns>Nová URL aktuální stránky</returns>
        public static string ChangeUrl(string change, bool secure = false, params string[] removeKeys)
        {
            // Works on OriginalUrl, the address before any rewriting.
            return ChangeUrl(OriginalUrl.ToString(), change, secure, removeKeys);
        }

        /// <summary>
        /// Vytvoří a vrací URL aktuální stránky se změněným parametrem
        /// </summary>
        /// <param name="url">Url stránky</param>
        /// <param name="change">Změní Url parametr (nebo added)</param>
        /// <param name="secure">Definuje, zda Url má být "secured" (pomocí parametru mac)</param>
        /// <param name="removeKeys">Seznam parametrů odstraněných z URL</param>
        /// <returns>Nová URL stránky</returns>
        public static string ChangeUrl(string url, string change, bool secure, params string[] removeKeys)
        {
            url = URL.ChangeQuery(url, change, removeKeys);
            if (secure)
            {
                // An old mac parameter is removed first, so the new signature covers the final
                // query without it.
                url = URL.ChangeQuery(url, "", "mac");
                url = GetSecureReqest(url);
            }
            return url;
        }

        public static void AddJavaScriptResource(Page page, string resourceName)
        {
            // Registers the embedded script through the ASP.NET WebResource handler; the name must
            // be the full manifest resource name.
            page.ClientScript.RegisterClientScriptResource(typeof(global::StormCMS.CMSResources), resourceName);
        }
        public static void AddCssResource(Page page, string resourceName)
        {
            // Ampersands in the WebResource URL are written as &amp; inside the attribute.
            // Page.Header requires a server-side head element.
            string css = page.ClientScript.GetWebResourceUrl(typeof(CMSResources), resourceName);
            css = css.Replace("&", "&amp;");
            page.Header.Controls.Add(new LiteralControl("<link type=\"text/css\" rel=\"stylesheet\" href=\"" + css + "\"></link>" + Environment.NewLine));
        }
        #endregion

        #region RemoveDiacritics
        public static string RemoveDiacritics(string s)
        {
            // Decomposes the text to FormD and drops combining marks, so "Příliš" becomes
            // "Prilis". Letters without a decomposition, such as "ł" or "ß", stay as they are. The
            // result is left in decomposed form.
            s = s.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < s.Length; i++)
                if (CharUnicodeInfo.GetUnicodeCategory(s[i]) != UnicodeCategory.NonSpacingMark)
                    sb.Append(s[i]);

            return sb.ToString();
        }
        #endregion

        public static string GetControlId(string src)
        {
            // Example: "Žluťoučký kůň, 2.díl" becomes "Zlutoucky_kun__2_dil". Each space, dash,
            // dot, comma and semicolon turns into an underscore.
            src =  RemoveDiacritics(src).Trim();
            foreach (char ch in " -.,;".ToCharArray())
                src = src.Replace(ch, '_');
            return src;
        }

        #region removeHTML
        public static string RemoveHtml(string text)
        {
            // Tags are stripped before entities are decoded, so "&lt;b&gt;" in the text comes out
            // as a literal "<b>".
            return HttpUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", string.Empty));
        }
        #endregion

        /// <summary>
        /// Vrací OS klienta podle user agenta
        /// </summary>
        /// <returns>Operating System of the client</returns>
        public static string GetClientOs()
        {
            Dictionary<string, string> list = new Dictionary<string, string>
                               {   
                                        {"Windows 7","windows nt 6.1"},
                                        {"Windows Vista","windows nt 6.0"},
                                        {"Windows Server 2003","windows nt 5.2"},
                                        {"Windows XP","windows nt 5.1"},
                                        {"Windows 2000 sp1","windows nt 5.01"},
                                        {"Windows 2000","windows nt 5.0"},
                                        {"Windows NT 4.0","windows nt 4.0"},
                                        {"Windows Me","win 9x 4.9"},
                                        {"Windows 98","windows 98"},
                                        {"Windows 95","windows 95"},
                                        {"Windows CE","windows ce"},
                                        {"Windows (version unknown)","windows"},
                                        {"OpenBSD","openbsd"},
                                        {"SunOS","sunos"},
                                        {"Ubuntu", "ubuntu"},
                                        {"Linux", "(linux)|(x11)"},
                                        {"Mac OSX Beta (Kodiak)","mac os x beta"},
                                        {"Mac OSX Cheetah","mac os x 10.0"},
                                        {"Mac OSX Puma","mac os x 10.1"},
                                        {"Mac OSX Jaguar","mac os x 10.2"},
                                        {"Mac OSX Panther","mac os x 10.3"},
                                        {"Mac OSX Tiger","mac os x 10.4"},
                                        {"Mac OSX Leopard","mac os x 10.5"},
                                        {"Mac OSX Snow Leopard","mac os x 10.6"},
                                        {"Mac OSX Lion", "mac os x 10.7"},
                                        {"Mac OSX (version unknown)","mac os x"},
                                        {"Mac OS (classic)","(mac_powerpc)|(macintosh)"},
                                        {"QNX","QNX"},
                                        {"BeOS","beos"},
                                        {"OS2","os/2"},
                                        {"SearchBot", "(nuhk)|(googlebot)|(yammybot)|(openbot)|(slurp)|(msnbot)|(ask jeeves/teoma)|(ia_archiver)"}
                            };

            // Compares the lowercased user agent with each value and returns the key of the first
            // hit. Specific entries such as "windows nt 6.1" must therefore come before the
            // catch-all "windows"; the loop relies on the dictionary enumerating in insertion
            // order.
            foreach (KeyValuePair<string, string> pairList in list)
            {
                if (Context.Request.UserAgent.ToLower().Contains(pairList.Value.ToLower()))
                {
                    return pairList.Key;
                }
            }

            // Returns an empty string when nothing matches.
            return "";
        }

        public static void DebugBreakpoint()
        {

        }

        public static void ImportAddedFields(StormDBDataBinder binder)
        {
            // Reads every WM13_Property row and merges it into the data design. It creates the
            // object definition when missing, then updates or adds the field, copies combo values
            // and Key=Value params, and registers a reference for lookup editors. One failing row
            // aborts the rest; rows already processed stay merged.
            try
            {
                DObjectDefinition def;
                foreach (DObject field in binder["WM13_Property"].Objects)
                {
                    def = binder.Definition.DefinitionByName(field["ObjectName"].AsStringN, true, false);

                    //vytvoreni objektu(entity) v pripade, ze uz neexistuje
                    if (def == null)
                    {
                        // A new object gets an id key and an activity field defaulting to 1. That
                        // default matches the "#PREFIX#activity=1" filter used in Reload.
                        def = new DObjectDefinition(binder);
                        def.Name = field["ObjectName"].AsStringN;
                        def.PrefixLength = 5;
                        def.AddField(def.Prefix + "id", typeof(int), false, false, false, "Identifikátor", "Jednoznačný identifikátor záznamu");
                        def.AddField(def.Prefix + "activity", typeof(int), false, false, false, "Aktivita", "Aktivita záznamu").DefaultValue = 1;
                        def.KeyName = def.Prefix + "id";
                        binder.Definition.Add(def);
                    }
                    // Field names reuse the object prefix: object "AB12_Item" and field "Color"
                    // give "AB12_Color".
                    if (def != null)
                    {
                        //definice promene(sloupce databaze)
                        string fieldName = def.Name.Substring(0, def.PrefixLength) + field["Name"].AsStringN;
                        DFieldDefinition f = null;
                        if (def.FindField(fieldName) != null)
                        {
                            //prisazeni zakladnich vlastnosti
                            f = def.FindField(fieldName);
                            // Only non-null columns overwrite the existing definition. Required
                            // maps to the inverse of AllowNull.
                            if (!field["Required"].IsNullOrDBNull)
                                f.AllowNull = !field["Required"].AsBoolNullFalse;
                            if (!field["Type"].IsNullOrDBNull)
                                f.DataType = (FieldType)field["Type"].AsInt32;

                            if (field["DefaultValue"].AsStringN != "")
                                f.DefaultValue = field["DefaultValue"].AsStringN;

                            if (!field["Editor"].IsNullOrDBNull)
                                f.EditorType = (FieldEditorType)field["Editor"].AsInt32;
                            if (!field["Title"].IsNullOrDBNull)
                                f.SetDisplayName(field["Title"].AsStringN);
                        }
                        else
                        {
                            // New fields go through the binder's own field factory and are then
                            // looked up again so their params can be applied.
                            binder.AddFiledDefiniton(def, field, binder, 3);
                            f = def.FindField(fieldName);
                        }

                        if (f != null)
                        {
                            if (!field["ComboValues"].IsNullOrDBNull)
                                f.Params["Values"] = field["ComboValues"].AsStringN;

                            // Params hold one Key=Value pair per line, split at the first "=".
                            // "Width=200=x" stores "200=x" under Width, and lines without "=" are
                            // ignored.
                            if (field.Definition.FindField("WM13_Params") != null && !string.IsNullOrEmpty(field["Params"].AsStringN))
                            {
                                //parametry po radcich ve tvaru Klic=Hodnota
                                StringReader sr = new StringReader(field["Params"].AsStringN);
                                while (true)
                                {
                                    string p = sr.ReadLine();
                                    if (p == null)
                                        break;
                                    if (p.Contains("="))
                                    {
                                        int pos = p.IndexOf("=");
                                        f.Params[p.Substring(0, pos)] = p.Substring(pos + 1);
                                    }
                                }
                            }
                        }
                        // Lookup fields get a reference. Example: LinkObject "WM05_Catalog", an
                        // empty LinkKey and Name "Parent" on object "AB12_Item" give key
                        // "WM05_id", column "AB12_WM05_Parent" and reference name
                        // "refer_AB12_WM05_Parent".
                        if (f != null && f.EditorType == FieldEditorType.Lookup)
                        {
                            string linkPrefix = field["LinkObject"].AsStringN.Substring(0, binder.PrefixLength);
                            string keyFieldName = linkPrefix + "id";
                            if (field["LinkKey"].AsStringN != "")
                                keyFieldName = field["LinkKey"].AsStringN;
                            if (!keyFieldName.StartsWith(linkPrefix))
                                keyFieldName = linkPrefix + keyFieldName;

                            string refName = field["Name"].AsStringN;
                            if (refName == "")
                                refName = linkPrefix + "id";
                            if (!refName.StartsWith(linkPrefix))
                                refName = linkPrefix + refName;
                            refName = def.Name.Substring(0, binder.PrefixLength) + refName;
                            // An older reference of the same name is removed first, so each import
                            // leaves a single reference under that name.
                            if (def.References.ContainsKey("refer_" + refName))
                                def.References.Remove("refer_" + refName);
                            def.AddReference("refer_" + refName, refName, field["LinkObject"].AsStringN, keyFieldName, field["LinkIndex"].AsInt32N, field["LinkTitle"].AsStringN, field["LinkTextFormat"].AsStringN);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// Reload the settings and system 
        /// </summary>
        public static void Reload()
        {
            // Uses both web.config connection strings; ConnectionString throws when its key is
            // missing.
            Reload(SystemConnectionString, ConnectionString);
        }


        /// <summary>
        /// Reload the settings and system 
        /// </summary>
        public static void Reload(string systemConnection, string dataConnection)
        {
            // A licence check that returns false stops the reload before anything is built. An
            // exception thrown by the check is ignored and the reload continues.
            try
            {
                if (!WebProjectsHelper.CheckLicence())
                    return;
            }
            catch (Exception)
            {
            }
            // Creates the image cache folder when running inside a request.
            if (HttpContext.Current != null && !Directory.Exists(HttpContext.Current.Server.MapPath(ImageCachePath)))
                Directory.CreateDirectory(HttpContext.Current.Server.MapPath(ImageCachePath));

            IDataBinder systemBinder = null;
            // The system design comes from SQL when a system connection string is given, and from
            // the embedded XML design otherwise. Both filter on activity = 1.
            if (systemConnection != null)
            {
                systemBinder = new SqlDBDataBinder(systemConnection);
                systemBinder.DefaultFilter = "#PREFIX#activity=1";
                systemBinder.PrefixLength = 5;
            }
            if (systemBinder == null)
            {
                systemBinder = new XMLDataBinder("StormCMS.System.StormCMSDesign.xml");
                systemBinder.PrefixLength = 5;
                systemBinder.DefaultFilter = " (#PREFIX#activity=1) ";
            }

            SystemBinder = systemBinder;

            // The data binder needs Current for the design version, so an instance must exist
            // before Reload runs.
            StormDBDataBinder dataBinder = new StormDBDataBinder(StormBinderType.Linq, dataConnection, systemBinder, StormCMSSystem.Current.systemDesignVersion, 5, true);

            // Lets a session reuse its own connection and transaction across binder calls.
            dataBinder.OnGetClientConnection += binder_OnGetClientConnection;
            // Adds SD21_LastLogin to the in-memory user definition when the design lacks it.
            DObjectDefinition userDef = dataBinder.Definition.DefinitionByName("SD21_User", true, false);
            if (userDef.FindField("SD21_LastLogin") == null)
                userDef.AddField("SD21_LastLogin", typeof(DateTime), true, false, true, "Poslední přihlášení", "");

            ImportAddedFields(dataBinder);

            // Objects whose names start with YAF_ are read with no column prefix and no default
            // filter.
            foreach (DObjectDefinition def in dataBinder.Definition.Definitions.Values)
                if (def.Name.ToUpper().StartsWith("YAF_"))
                {
                    def.PrefixLength = 0;
                    def.DefaultFilter = "";
                }

            //settingu
            settings = new CMSSettings(dataBinder);

            // Settings here already returns the new CMSSettings assigned just before, so it does
            // not recurse into Reload.
            EvnoTia.StormSystem.FullChangeLog = Settings.AsBool("FullChangeLog");

            // Modules are initialised with the new binder before it is published through Binder.
            foreach (IStormModule module in EvnoTia.StormSystem.Modules)
                module.Init(dataBinder);

            //Zajistime cachovani vysledku selectu
            if (System.Web.Configuration.WebConfigurationManager.AppSettings["BinderCaching"] != null && System.Web.Configuration.WebConfigurationManager.AppSettings["BinderCaching"].ToLower() == "true")
            {
                // With web.config BinderCaching set to true, select results go to the ASP.NET
                // cache with SQL dependencies.
                dataBinder.OnGetCache += new DynamicObjects.CacheEventDelegate(binder_OnGetCache);
                dataBinder.OnSetCache += new DynamicObjects.CacheEventDelegate(binder_OnSetCache);
            }

            // binder se zveřejní až po inicializaci modulů, jinak jej souběžné požadavky použijí bez jejich událostí (NiceUrl)
            Binder = dataBinder;
            EvnoTia.StormSystem.AddTree(new StormDBDataBinder(StormBinderType.StormXml, "DynamicObjects.EvnoTia.xml", 3, 5), 1);
            EvnoTia.StormSystem.AddTree(new StormDBDataBinder(StormBinderType.StormXml, "StormCMS.System.StormCMSDesign.xml", 3, 5), 100001);

            try
            {
                // GetNewId doubles as a probe of the id generator. If it fails, a row for this SQL
                // Server instance is inserted with the current maximum id plus 10000, e.g. 30000
                // becomes 40000.
                dataBinder.GetNewId();
            }
            catch
            {
                dataBinder.ExecSql("insert into S001_generator (S001_id,S001_server) select max(s001_id) + 10000, @@SERVERNAME from S001_generator", false);
            }
        }

        public static void RestartWeb()
        {
            // Unloads the application domain. ASP.NET starts a new one on the next request, with
            // all statics reset.
            System.Web.HttpRuntime.UnloadAppDomain();
        }

        /// <summary>
        /// Matches the module's short type name; the first hit wins.
        /// </summary>
        public static IStormModule GetModule(string name)
        {
            foreach (IStormModule module in EvnoTia.StormSystem.Modules)
                if (module.GetType().Name == name)
                    return module;
            return null;
        }

        /// <summary>
        /// Stores a select result under "sqlcache_" + key with a SQL dependency on every table the
        /// select read, so a change in any of them evicts it. This needs an HttpContext and a
        /// sqlCacheDependency database named "db" in web.config. Notifications are enabled on the
        /// data database on each call.
        /// </summary>
        private static void binder_OnSetCache(object sender, CacheEventArgs e)
        {
            if (HttpContext.Current != null && HttpContext.Current.Cache != null)
            {
                CacheDependency cd = null;
                string[] tables = null;
                // A plain object load has no Select, so its object name stands for the table.
                if (e.Select != null)
                    tables = e.Select.Tables;
                else
                    tables = new string[] { e.ObjectName };

                System.Web.Caching.SqlCacheDependencyAdmin.EnableTableForNotifications(ConnectionString, tables);
                if (tables.Length == 1)
                    cd = new System.Web.Caching.SqlCacheDependency("db", tables[0]);
                else
                {
                    AggregateCacheDependency aggr = new AggregateCacheDependency();
                    foreach (string tableName in tables)
                    {
                        aggr.Add(new System.Web.Caching.SqlCacheDependency("db", tableName));
                    }
                    cd = aggr;
                }

                HttpContext.Current.Cache.Insert("sqlcache_" + e.CacheKey, e.Result, cd);
            }
        }

        private static void binder_OnGetCache(object sender, CacheEventArgs e)
        {
            if (HttpContext.Current != null && HttpContext.Current.Cache != null)
            {
                // On a cache miss e.Result is left unchanged.
                if (HttpContext.Current.Cache["sqlcache_" + e.CacheKey] != null)
                    e.Result = HttpContext.Current.Cache["sqlcache_" + e.CacheKey];
            }
        }


        /// <summary>
        /// Builds everything lazily on the first binder request from EvnoTia.
        /// </summary>
        private static object EvnoTia_StormSystem_OnGetDataBinder()
        {
            if (Binder == null)
                Reload();
            return Binder;
        }

        /// <summary>
        /// Connection and transaction objects per session, keyed by SessionID plus "_connection" or
        /// "_transaction". The dictionary is guarded by locking on itself and cleared by
        /// SessionEnding.
        /// </summary>
        private static Dictionary<string, object> clientConnections = new Dictionary<string, object>();
        private static void binder_OnGetClientConnection(object sender, ClientConnectionEventArgs e)
        {
            // Without a session the event arguments are left unchanged.
            if (HttpContext.Current == null || HttpContext.Current.Session == null)
                return;

            lock (clientConnections)
            {
                switch (e.Type)
                {
                    // Get requests leave the arguments untouched when the session has nothing
                    // stored. Set requests overwrite any earlier value.
                    case ClientConnectionEventType.GetConnection:
                        if (clientConnections.ContainsKey(HttpContext.Current.Session.SessionID + "_connection"))
                            e.Connection = clientConnections[HttpContext.Current.Session.SessionID + "_connection"];
                        else
                            return;
                        break;
                    case ClientConnectionEventType.GetTransaction:
                        if (clientConnections.ContainsKey(HttpContext.Current.Session.SessionID + "_transaction"))
                            e.Transaction = clientConnections[HttpContext.Current.Session.SessionID + "_transaction"];
                        else
                            return;
                        break;
                    case ClientConnectionEventType.SetConnection:
                        if (clientConnections.ContainsKey(HttpContext.Current.Session.SessionID + "_connection"))
                            clientConnections[HttpContext.Current.Session.SessionID + "_connection"] = e.Connection;
                        else
                            clientConnections.Add(HttpContext.Current.Session.SessionID + "_connection", e.Connection);
                        break;
                    case ClientConnectionEventType.SetTransaction:
                        if (clientConnections.ContainsKey(HttpContext.Current.Session.SessionID + "_transaction"))
                            clientConnections[HttpContext.Current.Session.SessionID + "_transaction"] = e.Transaction;
                        else
                            clientConnections.Add(HttpContext.Current.Session.SessionID + "_transaction", e.Transaction);
                        break;
                }
            }
        }

        public static void SessionEnding()
        {
            if (HttpContext.Current == null || HttpContext.Current.Session == null)
                return;

            lock (clientConnections)
            {
                // Removes this session's shared connection and transaction entries.
                clientConnections.Remove(HttpContext.Current.Session.SessionID + "_connection");
                clientConnections.Remove(HttpContext.Current.Session.SessionID + "_transaction");
            }
            if (StormCMSSystem.Debug)
                EvnoTia.StormSystem.LogMessage(LogType.Debug, "Session Ended", "");

        }

        /// <summary>
        /// Inserts an already saved subtree into the nested-set numbering of WM04_Tree as the last
        /// children of its parent. A dry run counts the nodes, every boundary at or after the
        /// parent's Right moves by twice that count, and the subtree is then numbered into the gap.
        /// Example: parent Right = 10 and one new node give a shift of 2; the parent's Right
        /// becomes 12 and the new node gets Left 10 and Right 11.
        /// </summary>
        public static void AddToTree(DObject newTree)
        {
            //vlozeni do MPTT: novy podstrom se zaradi na konec potomku rodice
            int right = 0;
            // Without a parent, right stays 0, so the subtree is numbered from 0 and every
            // existing node moves up.
            if (newTree["WM04_WM04_id"].LinkObject != null)
                right = newTree["WM04_WM04_id"].LinkObject["Right"].AsInt32N;

            //Prepare a space for the new tree by opening a gap at Positions left and right.
            int index = right - 1;
            // Dry run: updateTree adds 2 per node without saving, so index ends at right - 1 + 2n.
            updateTree(newTree, false, ref index);

            // shiftRange = 2n, the width the subtree needs.
            int shiftRange = index - right + 1;
            // Left uses > and Right uses >=. The parent and its ancestors, whose Left lies below
            // right and whose Right is at or above it, widen; nodes after the parent shift
            // entirely.
            newTree.Binder.ExecSql("UPDATE WM04_Tree SET WM04_Left=WM04_Left+{0} WHERE WM04_Left>{1}", false, shiftRange, right);
            newTree.Binder.ExecSql("UPDATE WM04_Tree SET WM04_Right=WM04_Right+{0} WHERE WM04_Right>={1}", false, shiftRange, right);
            index = right - 1;
            updateTree(newTree, true, ref index);

        }

        /// <summary>
        /// Moves a subtree under the parent now linked in WM04_WM04_id, in four steps. Its nodes
        /// are parked at non-positive numbers, the gap they leave is closed, a gap is opened at the
        /// new parent's Right, and the parked nodes are brought back into that gap.
        /// </summary>
        public static void MoveTree(DObject newTree)
        {
            //Предварительно помечаем все поддерево под номером 0
            int left = newTree["Left"].AsInt32N;
            int right = newTree["Right"].AsInt32N;
            // Example: Left 4 and Right 7 give width 4; the parked nodes then run from 0 down to
            // -3.
            int width = right - left + 1;

            newTree.Binder.ExecSql("UPDATE WM04_Tree SET WM04_Left={0}-WM04_Left, WM04_Right={0}-WM04_Right WHERE WM04_Left>={0} AND WM04_Right<={1}",
                false, left, right);
            //сдвигаем левую и правую границы
            newTree.Binder.ExecSql("UPDATE WM04_Tree SET WM04_Left=WM04_Left-{0} WHERE WM04_Left>{1}",
                false, width, right);
            newTree.Binder.ExecSql("UPDATE WM04_Tree SET WM04_Right=WM04_Right-{0} WHERE WM04_Right>{1}",
                false, width, right);
            //сдвигаем левую и правую границы еще раз
            int parentRight = 0;
            if (newTree["WM04_WM04_id"].LinkObject != null)
                parentRight = newTree["WM04_WM04_id"].LinkObject["Right"].AsInt32N;
            // The subtree starts at the parent's old Right: a node parked at 0 returns to
            // parentRight, and one parked at -3 returns to parentRight + 3.
            left = parentRight;
            right = width + left - 1;
            newTree.Binder.ExecSql("UPDATE WM04_Tree SET WM04_Left=WM04_Left+{0} WHERE WM04_Left>{1}",
                false, width, parentRight);
            // Right uses >=, so the new parent itself widens by width. Parked nodes are untouched
            // because all their numbers are 0 or below.
            newTree.Binder.ExecSql("UPDATE WM04_Tree SET WM04_Right=WM04_Right+{0} WHERE WM04_Right>={1}",
                false, width, parentRight);
            //восстанавливаем поддерево таким образом, чтобы первый элемент поддерева получил lft=left
			newTree.Binder.ExecSql("UPDATE WM04_Tree SET WM04_Left={0}-WM04_Left, WM04_Right={0}-WM04_Right WHERE WM04_Left<=0",
                false, left);

        }

        /// <summary>
        /// Drops a sub-tree
        /// </summary>
        /// <param name="removedTree"></param>
        public static void RemoveTree(DObject removedTree)
        {
            // Detaches a subtree from the numbering: its nodes get NULL boundaries and everything
            // to the right moves back by width. The rows stay in the table. Example: Left 4 and
            // Right 7 shift later numbers down by 4.
            int left = removedTree["Left"].AsInt32N;
            int right = removedTree["Right"].AsInt32N;
            int width = right - left + 1;
            removedTree.Binder.ExecSql("UPDATE WM04_Tree SET WM04_Left=NULL, WM04_Right=NULL WHERE WM04_Left>={0} AND WM04_Right<={1}",
                false, left, right);
            //сдвигаем левую и правую границы
            removedTree.Binder.ExecSql("UPDATE WM04_Tree SET WM04_Left=WM04_Left-{0} WHERE WM04_Left>{1}",
                false, width, right);
            removedTree.Binder.ExecSql("UPDATE WM04_Tree SET WM04_Right=WM04_Right-{0} WHERE WM04_Right>{1}",
                false, width, right);
        }

        /// <summary>
        /// Renumbers the whole forest depth-first, with roots ordered by WM04_id and Left starting
        /// at 1. Example: root A with children B and C gives A 1–6, B 2–3 and C 4–5, and the next
        /// root starts at 7. A transaction is opened and committed only if none is already running.
        /// On error it is rolled back and the error is logged, not rethrown.
        /// </summary>
        public static void RebuildTree()
        {
            object trans = null;
            if(!Binder.IsInTransaction)
                trans = Binder.BeginTransaction();
            try
            {
                int index = 0;
                foreach (DObject tree in Binder["WM04_Tree"].Where("WM04_WM04_id IS NULL").Order("WM04_id").Objects)
                {
                    // Without a WM04_Left property there is nothing to number, and the method
                    // returns.
                    if (tree.PropertyByName("WM04_Left", false, false) == null)
                        return;
                    updateTree(tree, true, ref index);
                }
                if (trans != null)
                    Binder.CommitTransaction(trans);
            }
            catch (Exception ex)
            {
                if (trans != null)
                    Binder.RollBackTransaction(trans);
                LogException(new Exception("Chyba uspořádání LP-Tree", ex));
            }
        }

        /// <summary>
        /// Depth-first walk: index is incremented before a node's Left and again after all its
        /// children for its Right. With save false it only counts. Children are queried per node in
        /// WM04_id order, and each node is saved once, after its Right is set.
        /// </summary>
        private static void updateTree(DObject tree, bool save, ref int index)
        {
            index++;
            if (save)
                tree["Left"].Value = index;
            foreach (DObject child in Binder["WM04_Tree"].Where("WM04_WM04_id = {0}", tree.PrimaryKey).Order("WM04_id").Objects)
                updateTree(child, save, ref index);
            index++;
            if (save)
            {
                tree["Right"].Value = index;
                tree.Save(false);
            }
        }

        public static bool IsLPTree()
        {
            // True when the DBVersion setting is at least 45. A non-numeric value makes
            // Convert.ToInt32 throw.
            return Convert.ToInt32(Settings[CMSSettings.SettingsType.DBVersion]) >= 45;
        }

        /// <summary>
        /// Vrací vygenerovanou CoolUrl pro obj (parametr WM24), metoda garantuje unikátnost
        /// </summary>
        /// <param name="obj">Objekt pro coolurl</param>
        /// <returns>Nově vytvořená cool url</returns>
        protected internal static string formatCoolUrl(DObject obj, string forceField = "", bool allowNull = true)
        {
            // Builds a unique URL slug from the object's title. Example: "Příliš Žluťoučký Kůň!!"
            // becomes "prilis zlutoucky kun!!", then "prilis-zlutoucky-kun-", then
            // "prilis-zlutoucky-kun". If WM24_NiceUrl already holds that slug for the same object
            // type, "-1", "-2" and so on are tried.
            string title = "Title";
            string objName = obj.Name.ToLower();
            // Catalog entries are titled by Name and others by Title, unless forceField names
            // another field.
            if (objName == "wm05_catalog")
                title = "Name";

            if (!string.IsNullOrEmpty(forceField))
                title = forceField;
            // With allowNull, an empty title gives "", which GetCoolUrl treats as no nice URL.
            if (allowNull && string.IsNullOrEmpty(obj[title].AsStringN))
                return "";

            string url = obj[title].AsStringN.ToLower().Trim();
            // Reached only with allowNull false: the object name without its five-character prefix
            // is used, e.g. "WM02_Article" gives "article".
            if (url == "")
                url = obj.Name.Substring(5).ToLower();

            url = RemoveDiacritics(url.ToLower());
            // Runs of any character other than letters, digits, _ and - become one dash. Trailing
            // dashes are trimmed; leading ones stay.
            url = System.Text.RegularExpressions.Regex.Replace(url, "([^a-zA-Z0-9_-]+)", "-").TrimEnd(new char[] { '-' });
            while (url.Contains("--"))
                url = url.Replace("--", "-");

            // A title made only of removed characters falls back to the primary key.
            if (string.IsNullOrEmpty(url))
                url = obj.PrimaryKey.ToString();

            ISelect select = obj.Binder["WM24_NiceUrl"].Where("WM24_Object={0} AND WM24_NiceUrl={1}", obj.Name, url);
            int index = 0;

            string newUrl = url;
            // Each candidate is checked against existing rows, and the first suffix not yet in use
            // is returned.
            while (select.Objects.Count > 0)
            {
                index++;
                newUrl = string.Format("{0}-{1}", url, index);
                select = Binder["WM24_NiceUrl"].Where("WM24_Object={0} AND WM24_NiceUrl={1}", obj.Name, newUrl);
            }
            return newUrl;
        }

        public static string GetCoolUrl(DObject obj)
        {
            return GetCoolUrl(obj,"");
        }

        public static string GetCoolUrl(DObject obj, string fieldName = "")
        {
            // Returns null when the module refuses nice URLs for this object, and "" when none
            // could be made.
            if (!StormModule.CheckObjectAllowNiceurl(obj))
                return null;

            IDataBinder binder = obj.Binder;
            string objFilter = "WM24_Object={0} AND WM24_L_id={1}";
            // Results are cached in the ASP.NET cache per object name and key, e.g.
            // "coolUrl_WM02_Article_15".
            string cacheKey = string.Format("coolUrl_{0}_{1}", obj.Name, obj.PrimaryKey);

            // Rows are read or created only for the five listed content types and only when the
            // WM24_NiceUrl design exists. The surrounding semicolons prevent partial name matches.
            bool inDesign = binder.Definition.Definitions["WM24_NiceUrl"] != null &&
                ";wm01_menu;wm02_article;wm03_gallery;wm04_tree;wm05_catalog;".Contains(";" + obj.Name.ToLower() + ";");

            // The cache is consulted first, and a hit skips the database entirely.
            DObject cachedUrl = HttpContext.Current != null ? (DObject)HttpContext.Current.Cache[cacheKey] : null;
            if (cachedUrl == null && inDesign)
            {
                ISelect select = binder["WM24_NiceUrl"].Where(objFilter, obj.Name, obj.PrimaryKey);
                // AllowCache false bypasses the binder's select cache, so a row created moments
                // ago is found.
                select.AllowCache = false;
                try
                {
                    // Query errors are swallowed and treated as no row, which leads to creating a
                    // new row.
                    if (select.Objects.Count > 0)
                        cachedUrl = select.Objects[0];
                }
                catch
                {
                }

                if (cachedUrl != null)
                {
                    if (HttpContext.Current != null)
                        HttpContext.Current.Cache.Insert(cacheKey, cachedUrl);
                }
                else
                {
                    //objekt nema zadanou coolurl - vytvorime novou a updatujeme objekt
                    string url = formatCoolUrl(obj, fieldName);
                    // An empty slug leaves the SEO properties as DBNull, stores nothing and
                    // returns "".
                    if (string.IsNullOrEmpty(url))
                    {
                        obj.AddCalcProperty("NiceUrl", FieldType.String, DBNull.Value);
                        obj.AddCalcProperty("SeoTitle", FieldType.String, DBNull.Value);
                        obj.AddCalcProperty("SeoDescription", FieldType.String, DBNull.Value);
                        obj.AddCalcProperty("SeoKeywords", FieldType.String, DBNull.Value);
                    }
                    else
                    {
                        // The new row links object and slug through L_id and Object, and is cached
                        // like a loaded one.
                        cachedUrl = binder.NewObject("WM24_NiceUrl");
                        cachedUrl["L_id"].Value = obj.PrimaryKey;
                        cachedUrl["Object"].Value = obj.Name;
                        cachedUrl["NiceUrl"].Value = url;
                        cachedUrl.Save();
                        if (HttpContext.Current != null)
                            HttpContext.Current.Cache.Insert(cacheKey, cachedUrl);
                    }
                }
            }

            if (cachedUrl != null)
            {
                // Side effect: obj gains NiceUrl, SeoTitle, SeoDescription and SeoKeywords as
                // calculated properties taken from the row.
                obj.AddCalcProperty("NiceUrl", FieldType.String, cachedUrl["NiceUrl"].AsStringN);
                obj.AddCalcProperty("SeoTitle", FieldType.String, cachedUrl["PageTitle"].AsStringN);
                obj.AddCalcProperty("SeoDescription", FieldType.String, cachedUrl["PageDescription"].AsStringN);
                obj.AddCalcProperty("SeoKeywords", FieldType.String, cachedUrl["PageKeywords"].AsStringN);

                return cachedUrl["NiceUrl"].AsStringN;
            }
            return "";
            
        }

        public static void LocalizeProperty(DObject obj, string localization, string propertyName, string value)
        {
            // Upserts the WM09_Localization row for the object id, lowercased localization, object
            // name and property, and overwrites its Text.
            ISelect locales = obj.Binder["WM09_Localization"].Where(
                "WM09_L_id={0} AND WM09_Localization={1} AND WM09_Object={2} AND WM09_Property={3}",
                obj.PrimaryKey, localization.ToLower(), obj.Definition.Name.ToLower(), propertyName.ToLower());

            DObject local = null;
            if (locales.Objects.Count > 0)
                local = locales.Objects[0];
            else
            {
                local = obj.Binder.NewObject("WM09_Localization");
                local["L_id"].Value = obj.PrimaryKey;
                local["Localization"].Value = localization.ToLower();
                local["Object"].Value = obj.Definition.Name.ToLower();
                local["Property"].Value = propertyName.ToLower();
            }

            local["Text"].Value = value;
            local.Save();
        }

        public static CatalogBasket GetBasket(string moduleKey)
        {
            try
            {
                // One basket per module key in the session. A missing basket, or a stored value of
                // another type, is replaced by a new basket.
                if (HttpContext.Current.Session["CatalogBasket_" + moduleKey] != null)
                    return (CatalogBasket)HttpContext.Current.Session["CatalogBasket_" + moduleKey];
            }
            catch
            {
            }
            CatalogBasket basket = new CatalogBasket(moduleKey);
            HttpContext.Current.Session["CatalogBasket_" + moduleKey] = basket;
            return basket;
        }

        public static DObject AddContact(DObject obj)
        {
            // Finds or creates the WM16_Contact for obj's email property and returns it. A new
            // contact copies every obj property whose name matches a contact field without its
            // five-character prefix, e.g. WM16_Phone from Phone, skipping id and activity. An
            // existing contact is not updated from obj. Errors are logged, and whatever contact
            // was reached is returned, possibly null.
            DObject newContact = null;
            try
            {
                DObjectDefinition def = EvnoTia.StormSystem.Binder.Definition.DefinitionByName("WM16_Contact", true, false);
                DProperty email = obj.PropertyByName("email", true, true);

                if (def != null && email != null && email.AsStringN != "")
                {
                    //dohledat existujicho kontaktu
                    ISelect exist = EvnoTia.StormSystem.Binder["WM16_Contact"].Where("WM16_Email = {0}", email.AsStringN);
                    if (exist.Objects.Count > 0)
                        newContact = exist.Objects[0];
                    else
                    {
                        //vytvorit noveho kontaktu
                        newContact = EvnoTia.StormSystem.Binder.NewObject("WM16_Contact");
                        foreach (DFieldDefinition field in def.Fields.Values)
                        {
                            string fieldName = field.Name.Substring(5);
                            if (fieldName.ToLower() == "id" || fieldName.ToLower() == "activity")
                                continue;
                            DProperty findProp = obj.PropertyByName(fieldName, true, true);
                            if (findProp != null)
                                newContact[fieldName].Value = findProp.Value;
                        }
                        newContact["Email"].Value = email.AsStringN;
                    }
                    // ContactEnabled on obj sets Enabled on new and existing contacts alike.
                    if (obj.Definition.FindField("ContactEnabled") != null)
                        newContact["Enabled"].Value = obj["ContactEnabled"].AsBoolNullFalse;

                    // After saving, an empty WM16_id on obj is pointed at the contact; obj itself
                    // is not saved here.
                    newContact.Save();
                    //zajistit, aby kontaktu v novem zaznamu bylo navazavano
                    if (obj.PropertyByName("WM16_id", true, true) != null && obj["WM16_id"].IsNullOrDBNull)
                        obj["WM16_id"].Value = newContact.PrimaryKey;
                }
            }
            catch (Exception ex)
            {
                StormCMSSystem.LogException(ex);
            }
            return newContact;
        }
        public static DObject AddContact(string mail, string moduleKey, bool contactEnabled)
        {
            // Finds a contact by address or creates one with the given Enabled flag; an existing
            // contact keeps its Enabled value. ModuleKey is set only while it is empty. The
            // contact is saved in every case. null means the WM16 design is missing or an error
            // was logged.
            try
            {
                if (EvnoTia.StormSystem.Binder.Definition.DefinitionByName("WM16_Contact", true, false) != null)
                {
                    //dohledat existujicho kontaktu
                    ISelect exist = EvnoTia.StormSystem.Binder["WM16_Contact"].Where("WM16_Email = {0}", mail);
                    DObject newContact = null;
                    if (exist.Objects.Count > 0)
                        newContact = exist.Objects[0];
                    else
                    {
                        newContact = EvnoTia.StormSystem.Binder.NewObject("WM16_Contact");
                        newContact["Email"].Value = mail;
                        newContact["Enabled"].Value = contactEnabled;
                    }
                    if(newContact["ModuleKey"].AsStringN == "" && !string.IsNullOrEmpty(moduleKey))
                        newContact["ModuleKey"].Value = moduleKey;
                    newContact.Save();
                    return newContact;
                }
            }
            catch (Exception ex)
            {
                StormCMSSystem.LogException(ex);
            }
            return null;
        }

        public static bool CheckTreeParent(int tree_id, int parent_id)
        {
            // True when tree_id is parent_id itself or a descendant of it, walking up with one
            // database load per level. Example: for chain 5 → 3 → 1, (5, 1) moves on to (3, 1),
            // whose parent is 1, so the result is true. A missing node or reaching a root gives
            // false.
            if (tree_id == parent_id)
                return true;
            DObject tree = EvnoTia.StormSystem.Binder.GetObject("WM04_Tree", tree_id);
            if (tree == null)
                return false;
            if (tree["WM04_WM04_id"].AsInt32Null_1 == parent_id)
                return true;
            if (tree["WM04_WM04_id"].IsNullOrDBNull)
                return false;
            return CheckTreeParent(tree["WM04_WM04_id"].AsInt32Null_1, parent_id);
        }

        public static string GetTreePath(int tree_id, string format, string separator)
        {
            // Builds the path from the root down by recursing to the parent first. "Home",
            // "Products" and "Shoes" with separator " / " give "Home / Products / Shoes". A
            // missing node yields "", and an empty ancestor path adds no separator.
            string result = "";
            DObject tree = EvnoTia.StormSystem.Binder.GetObject("WM04_Tree", tree_id);
            if (tree != null)
            {
                result = tree.ToString(format);
                if (!tree["WM04_WM04_id"].IsNullOrDBNull)
                {
                    string treePath = GetTreePath(tree["WM04_WM04_id"].AsInt32N, format, separator);
                    if (treePath != "")
                        result = treePath + separator + result;
                }
            }
            return result;
        }

        #region CheckDefinition
        public static bool CheckDefinition(string objectname, params string[] fields)
        {
            // True only if the object definition exists and every listed field exists in it. With
            // no fields listed, only the object is checked.
            DObjectDefinition def = Binder.Definition.DefinitionByName(objectname, false, false);
            if (def == null)
                return false;
            foreach (string field in fields)
                if (def.FindField(field) == null)
                    return false;
            return true;
        }
        #endregion

        /// <summary>
        /// Nastavi timer na cache
        /// </summary>
        /// <param name="name"></param>
        /// <param name="timeout"></param>
        /// <param name="callBack"></param>
        /// <returns></returns>
        public static bool SetTimerOnCache(string name, int timeout, CacheItemRemovedCallback callBack)
        {
            // Uses the ASP.NET cache as a timer. The item has a sliding expiration of timeout
            // seconds, and callBack runs when the item is removed: after that long without a read,
            // or on earlier eviction. Keys are made unique with a counter, e.g.
            // "CacheTimerKey1_sync". The result is true in every case.
            Cache cache = HttpContext.Current.Cache;
            // The counter is incremented under a lock on the cache object, so concurrent calls get
            // different keys.
            lock (cache)
            {
                cacheTimerIndex++;
                string cacheKey = cacheTimerKey + cacheTimerIndex + "_" + name;
                HttpContext.Current.Cache.Add(cacheKey, "CacheTimer_" + name + "_" + timeout, null, DateTime.MaxValue, TimeSpan.FromSeconds(timeout), CacheItemPriority.Normal, callBack);
            }
            return true;
        }

        private static int cacheTimerIndex = 0;
        private const string cacheTimerKey = "CacheTimerKey";

        /// <summary>
        /// Generuje odkaz na rozepsany contextove zavisly objekt (pokud pole primaryKeyValue je null, pouziva se 'id'
        /// </summary>
        /// <param name="objectName">jmeno druhu objektu</param>
        /// <param name="objectId">id PK objektu</param>
        /// <param name="newValues">Zakodovane hodnoty novych promennych</param>
        /// <param name="moduleKey">modulle key (kam se objekt zaradi), kdyz je empty, tak se pouzije path ze zobrazene stranky</param>
        /// <returns>href odkaz pro zobrazeni detailu</returns>
        public static string GetDetailHref(string objectName, string objectId, string newValues, string adminTemplateFile, string moduleKey, string binderName, string detailUrl, Page page)
        {
            // Builds the signed link to the admin detail view. The base page is the current URL,
            // replaced by the AdminDetailPage setting and then by detailUrl when those are
            // non-empty. The query carries cm_action=detail, objectname and id, optional
            // URL-encoded NewValues, template or else variant (the module key), and BinderName.
            // Example: WM02_Article, id 15 and module key "news" add
            // "cm_action=detail&objectname=WM02_Article&id=15&variant=news", followed by a mac
            // parameter.
            string page_str = HttpContext.Current.Request.Url.ToString();
            if (Settings[CMSSettings.SettingsType.AdminDetailPage] != "")
                page_str = GetFullUrl(Settings[CMSSettings.SettingsType.AdminDetailPage], page);
            
            if (detailUrl != "")
                page_str = GetFullUrl(detailUrl, page);

            string args = "cm_action=detail&objectname=" + objectName + "&id=" + objectId;
            if (newValues != "")
                args = args + "&NewValues=" + HttpContext.Current.Server.UrlEncode(newValues);
            if (adminTemplateFile != "")
                args = args + "&template=" + adminTemplateFile;
            else if (moduleKey != "")
                args = args + "&variant=" + moduleKey;
            if (binderName != "")
                args = args + "&BinderName=" + binderName;

            return GetSecureReqest(URL.ChangeQuery(page_str, args, null));
        }

        public static string GetDetailHref(string objectName, string objectId, Page page = null)
        {
            return GetDetailHref(objectName, objectId, "", "", "", "", "", page);
        }
        
        public static string GetDetailHref(string objectName, string objectId, string modulekey, Page page)
        {
            // For id "-1" the module key is also passed as NewValues "ModuleKey=<key>".
            if (objectId == "-1")
                return GetDetailHref(objectName, objectId, "ModuleKey=" + modulekey, "", modulekey, "", "", page);
            else
                return GetDetailHref(objectName, objectId, "", "", modulekey, "", "", page);
        }

        /// <summary>
        /// Generuje odkaz na rozepsany contextove zavisly objekt (pokud pole primaryKeyValue je null, pouziva se 'id'
        /// </summary>
        /// <param name="obj">Objekt zobrazovany na detailu</param>
        /// <returns>href odkaz pro zobrazeni detailu</returns>
        public static string GetDetailHref(DObject obj, Page page)
        {
            // Objects with a ModuleKey field pass its value as the variant.
            if (obj.PropertyByName(obj.Prefix + "ModuleKey", true, false) != null)
                return GetDetailHref(obj.Name, obj.PrimaryKey.ToString(), "", "", obj["ModuleKey"].AsStringN, "", "", page);
            return GetDetailHref(obj.Name, obj.PrimaryKey.ToString(), "", "", "", "", "", page);
        }

        public static string GetDetailHref(DObject obj)
        {
            return GetDetailHref(obj, UrlHelper.CurrentPage);
        }

        #region Data security
        /// <summary>
        /// Vrací podpis (MAC) query části požadavku
        /// </summary>
        /// <param name="request"></param>
        /// <returns>Podpis query části požadavku</returns>
        public static string GetSecureMac(string request)
        {
            // Signs only the text between the first '?' and any second one: "page.aspx?a=1&b=2"
            // signs "a=1&b=2". A string without '?' is signed whole.
            string query = "";
            if (request.Contains("?"))
                query = request.Split(new char[] { '?' })[1];
            else
                query = request;

            return computeMac(query);
        }

        private static string computeMac(string data)
        {
            // HMAC-SHA256 keyed with securityString in UTF-8, rendered as 64 lowercase hex
            // characters.
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(securityString)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Vrací request string secured "mac=X" (X - the authentication code)
        /// </summary>
        /// <param name="request"></param>
        /// <returns>Secured request string</returns>
        public static string GetSecureReqest(string request)
        {
            // Appends "&mac=<hex>" computed over the request as it stands, e.g. "p.aspx?id=5"
            // becomes "p.aspx?id=5&mac=…". The separator is "&" even when the request has no query
            // yet.
            return request + "&mac=" + GetSecureMac(request);
        }

        /// <summary>
        /// Check if the request string is secured and valid integrity
        /// </summary>
        /// <param name="request">Request string</param>
        /// <returns>True if secured</returns>
        public static bool CheckSecureRequest(string request)
        {
            // Accepts only if the last query item is mac=<hex> and equals the HMAC of the query up
            // to the first "&mac=". A trailing "&anthem_callback=true" is removed first. Any
            // parsing error gives false; for example, a query without "&mac=" makes Substring
            // throw.
            try
            {
                //some exceptions
                if (request.ToLower().EndsWith("&anthem_callback=true"))
                    request = request.Substring(0, request.Length - "&anthem_callback=true".Length);

                string query = "";
                if (request.Contains("?"))
                    query = request.Split(new char[] { '?' })[1];
                else
                    query = request;

                string[] items = query.Split('&');
                string mac = items[items.Length - 1];
                if (mac.Split('=')[0] != "mac")
                    return false;
                mac = mac.Split('=')[1];
                query = query.Substring(0, query.IndexOf("&mac="));
                return computeMac(query) == mac;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Vrací instanci aplikačního požadavku s definovaným Guid
        /// </summary>
        /// <param name="guid">Guid aplikačního požadavku</param>
        /// <returns>Instance aplikačního požadavku</returns>
        public static AppRequest GetAppRequest(Guid guid)
        {
            // Null when no system instance exists; otherwise the request stored in the session
            // under this Guid.
            if (Current != null)
                return Current.getRequest(guid);
            return null;
        }

        /// <summary>
        /// Odstraní všechny uložené aplikační požadavky
        /// </summary>
        public static void ClearAppRequests()
        {
            // ThrowException always throws, so a missing instance stops the call here.
            if (Current == null)
                StormCMSSystem.ThrowException("Neni inicializován CMSSystem", null);
            Current.clearRequests();
        }

        public static void RedirectRequest(Page p, AppRequest app)
        {
            string url = p.Request.Url.AbsoluteUri;
            // Everything from "AppRequest=" to the end of the URL is replaced, so parameters after
            // it are dropped. Otherwise the id is appended with "&" or "?".
            if (url.Contains("AppRequest="))
                url = url.Substring(0, url.IndexOf("AppRequest=")) + "AppRequest=" + app.Id.ToString();
            else if (url.Contains("?"))
                url = url + "&AppRequest=" + app.Id.ToString();
            else
                url = url + "?AppRequest=" + app.Id.ToString();
            // Redirect with endResponse true stops the page with a ThreadAbortException.
            p.Response.Redirect(url, true);
        }

        public static string RecieveUrl(string url, bool returnStatusOnly)
        {
            HttpStatusCode statusCode;
            string result = RecieveUrl(url, null, returnStatusOnly, out statusCode);
            // Status-only calls return the enum name, e.g. "OK".
            if (returnStatusOnly)
                return statusCode.ToString();
            return result;
        }
        /// <summary>
        /// Načte (stáhne) zadanou URL, případně vrací pouze stav operace
        /// </summary>
        /// <param name="url">URL, která má být načtena</param>
        /// <param name="post">Post, která se má odeslat</param>
        /// <param name="returnStatusOnly">Definuje, zda se stahuje obsah URL nebo pouze stav operace statuscode</param>
        /// <returns>Stav operace statuscode (když returnStatusOnly je true) nebo stažený text</returns>
        public static string RecieveUrl(string url, string post, bool returnStatusOnly, out HttpStatusCode statuscode)
        {
            // Sends a GET unless post is non-empty, in which case it sends a POST. ContentLength
            // is the UTF-8 byte count, which matches what StreamWriter writes, since its default
            // is UTF-8 without a byte-order mark. GetResponse throws WebException for error status
            // codes, so statuscode is set only for successful responses.
            HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(url);
            wr.ContentType = "text/html; charset=utf-8";
            if (!string.IsNullOrEmpty(post))
            {
                wr.Method = "POST";
                wr.ContentLength = Encoding.UTF8.GetByteCount(post);
                using (StreamWriter sw = new StreamWriter(wr.GetRequestStream()))
                {
                    sw.Write(post);
                }
            }
            HttpWebResponse response = (HttpWebResponse)wr.GetResponse();
            statuscode = response.StatusCode;
            if (!returnStatusOnly)
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            else
                using (response) return response.StatusCode.ToString();
        }

        public static Control FindControlRecursive(Control Root, string Id)
        {
            // Depth-first search: Root itself, then FindControl within Root's naming container,
            // then each child recursively. Returns null if the control is absent.
            if (Root.ID == Id)
                return Root;
            Control res = Root.FindControl(Id);
            if (res != null)
                return res;
            foreach (Control Ctl in Root.Controls)
            {
                res = FindControlRecursive(Ctl, Id);
                if (res != null)
                    return res;
            }
            return null;
        }
        /// <summary>
        /// Returns the control with given ID that is nested in the page of Root (or in Root itself).
        /// </summary>
        /// <param name="Root"></param>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static Control FindControlFullRecursive(Control Root, string Id)
        {
            // Inside a page the search restarts from the page, so controls outside Root's branch
            // are found too.
            if (Root.Page != null && (Root != Root.Page))
                return FindControlRecursive(Root.Page, Id);
            return FindControlRecursive(Root, Id);
        }

        /// <summary>
        /// Odešle zprávu pro více příjemců (oddělených znakem ';')
        /// </summary>
        public static void SendMail(string sender, string recipient, string subject, string text, bool isHtml, int L_id)
        {
            // The overloads fill in defaults (no attachments, several recipients, L_id -1) and all
            // end in MailHelper.SendMail.
            SendMail(sender, recipient, subject, text, isHtml, new string[0], true, L_id);
        }

        public static void SendMail(string sender, string recipient, string subject, string text, bool isHtml)
        {
            SendMail(sender, recipient, subject, text, isHtml, new string[0], true, -1);
        }

        public static void SendMail(string sender, string recipient, string subject, string text, bool isHtml, string[] files, bool allowMultiRecipients, int L_id)
        {
            SendMail(sender, recipient, "", subject, text, isHtml, files, true, L_id);
        }

        /// <summary>
        /// Odešle zprávu pro více příjemců (oddělených znakem ';')
        /// </summary>
        /// <param name="sender">Adresa odesílatele</param>
        /// <param name="recipient">Adresa příjemce, nebo více adres, které jsou mezi sebou odděleny ';'</param>
        /// <param name="bcc">Skrytá kopie</param>
        /// <param name="subject">Předmět zprávy</param>
        /// <param name="text">Text zprávy</param>
        /// <param name="isHtml">Definuje, zda text zprávy má být v HTML</param>
        /// <param name="files">Seznam cest na fyzické soubory pro attachmenty</param>
        /// <param name="allowMultiRecipients">Definuje, zda povoluje více příjemců</param>
        public static void SendMail(string sender, string recipient, string bcc, string subject, string text, bool isHtml, string[] files, bool allowMultiRecipients, int L_id)
        {
            MailHelper.SendMail(sender, recipient, bcc, subject, text, isHtml, files, allowMultiRecipients, L_id);
        }


        /// <summary>
        /// Odešle zprávy (SMS) pro více příjemců (oddělených znakem ';')
        /// </summary>
        /// <param name="recipient">Telefonní číslo příjemce, nebo více čísel, která jsou mezi sebou oddělena ';'</param>
        /// <param name="text">Text zprávy</param>
        /// <param name="allowMultiRecipients">Definuje, zda povoluje více příjemců</param>
        public static void SendSMS(SMSServiceType type, string recipient, string text, bool allowMultiRecipients, int L_id)
        {
            string[] recipients;

            // Sends to each ';'-separated recipient separately, dropping empty entries. When
            // WM33_Message exists, each attempt is stored with type 2, the full recipient list in
            // the subject, the text, the status and, if found, the contact whose phone matches. A
            // failure for one number is logged and the loop continues.
            if (allowMultiRecipients)
                recipients = recipient.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            else
                recipients = new string[] { recipient };

            SMSService sms = new SMSService(type);

            foreach (string r in recipients)
            {
                DObject message = null;

                if (StormCMSSystem.Binder.Definition.DefinitionByName("WM33_Message", true, false) != null)
                {
                    message = StormCMSSystem.Binder.NewObject("WM33_Message");
                    message["Date"].Value = DateTime.Now;
                    message["Type"].Value = 2;
                    message["Subject"].Value = "Sms -> " + recipient;
                    message["Message"].Value = text;
                    if (L_id > -1)
                        message["L_id"].Value = L_id;
                }
                try
                {
                    SendSMSEventArgs args = new SendSMSEventArgs(text, r);
                    sms.SendSMS(null, args);
                    if (message != null)
                    {
                        if (args.Sended)
                            message["Status"].Value = "SMS odeslána.";
                        else
                            message["Status"].Value = string.Format("Chyba SMS: {0}", args.Error); 
                    }
                }
                catch (Exception ex)
                {
                    LogException(new Exception(string.Format("Chyba odeslání SMS '{0}' na číslo '{1}'", text, r), ex));
                    if (message != null)
                        message["Status"].Value = string.Format("Chyba odeslání SMS '{0}' na adresu '{1}' : {2}", text, r, ex.Message);
                }

                if (message != null)
                {
                    // The number is used as a LIKE pattern against WM16_Phone, and the first
                    // contact found is linked.
                    ISelect cont = EvnoTia.StormSystem.Binder["WM16_Contact"].Where("WM16_Phone LIKE {0}", r);
                    if (cont.Objects.Count > 0)
                        message["WM16_id"].Value = cont.Objects[0].PrimaryKey;

                    message.Save();
                }
            }
        }


        public static string FormatFile(DObject obj, string filename)
        {
            // Reads the template file through the file cache and fills it from obj's fields.
            string template = GetFileContent(filename, true);
            return FormatTemplate(null, template, obj, null);
        }

        public static object ChangeType(object src, object target)
        {
            // Converts src to the runtime type of target; target must not be null.
            return Convert.ChangeType(src, target.GetType());
        }

        private static void addToFormats(Dictionary<string, object> formats, string key, object val)
        {
            // The first value wins; later duplicates are ignored.
            if (!formats.ContainsKey(key))
                formats.Add(key, val);
        }

        public static string FormatTemplate(object sender, string t, DObject obj, string[] keys, object[] values)
        {
            Dictionary<string, object> formats = new Dictionary<string, object>();
            // keys and values are paired by index, so a shorter values array throws
            // IndexOutOfRangeException.
            if (keys != null)
            {
                for (int i = 0; i < keys.Length; i++)
                    addToFormats(formats, keys[i], values[i]);
            }

            return FormatTemplate(sender, t, obj, formats);
        }

        public static string FormatTemplate(object sender, string t, DObject obj = null, Dictionary<string, object> formats = null)
        {
            if (formats == null)
                formats = new Dictionary<string, object>();
            // Adds obj's values to formats without overwriting caller entries, so callers can
            // override any placeholder. Each field is offered under its full name, its name
            // without the prefix and its display name; WM02_Title, for example, appears as
            // "WM02_Title" and "Title". The .Text, .HTMLEnc and .URLEnc variants are added only
            // when the template mentions them.
            if (obj != null)
            {
                if (!formats.ContainsKey("obj"))
                    formats.Add("obj", obj);
                foreach (DFieldDefinition def in obj.Definition.Fields.Values)
                {
                    // Each field is handled in its own try, so one unreadable field does not stop
                    // the rest.
                    try
                    {
                        if (!formats.ContainsKey(def.Name))
                            formats.Add(def.Name, obj[def.Name].Value);
                        if (!formats.ContainsKey(def.Name.Substring(obj.Binder.PrefixLength)))
                            formats.Add(def.Name.Substring(obj.Binder.PrefixLength), obj[def.Name].Value);
                        if (!formats.ContainsKey(def.DisplayName))
                            formats.Add(def.DisplayName, obj[def.Name].Value);
                        if (!formats.ContainsKey(def.Name + ".Text") && t.Contains(def.Name + ".Text"))
                            formats.Add(def.Name + ".Text", obj[def.Name].Text);
                        if (!formats.ContainsKey(def.Name.Substring(obj.Binder.PrefixLength) + ".Text") && t.Contains(def.Name.Substring(obj.Binder.PrefixLength) + ".Text"))
                            formats.Add(def.Name.Substring(obj.Binder.PrefixLength) + ".Text", obj[def.Name].Text);
                        if (!formats.ContainsKey(def.Name + ".HTMLEnc") && t.Contains(def.Name + ".HTMLEnc"))
                            formats.Add(def.Name + ".HTMLEnc", HttpContext.Current.Server.HtmlEncode(obj[def.Name].Text));
                        if (!formats.ContainsKey(def.Name + ".URLEnc") && t.Contains(def.Name + ".URLEnc"))
                            formats.Add(def.Name + ".URLEnc", HttpContext.Current.Server.UrlEncode(obj[def.Name].Text));
                    }
                    catch { }
                }
                // Referenced object fields appear as "<key field>.<field>", e.g.
                // "WM02_WM05_id.WM05_Name". The link is loaded only when the template uses the
                // placeholder, and a missing link gives "".
                foreach (DReferenceDefinition refDef in obj.Definition.References.Values)
                    foreach (DFieldDefinition def in refDef.ReferencedObjectDefinition.Fields.Values)
                    {
                        string fieldname = refDef.KeyFieldName + "." + def.Name;
                        if (!formats.ContainsKey(fieldname) && t.Contains(fieldname))
                        {
                            if (obj[refDef.KeyFieldName].LinkObject != null)
                                formats.Add(fieldname, obj[refDef.KeyFieldName].LinkObject[def.Name].Value);
                            else
                                formats.Add(fieldname, "");
                        }
                    }
            }
            return FormatTemplate(sender, t, formats);
        }

        public static string FormatTemplate(object sender, string t, string[] keys, object[] values)
        {
            Dictionary<string, object> formats = new Dictionary<string, object>();
            // Unlike the array overload above, duplicate keys throw here because Dictionary.Add
            // rejects them.
            for (int i = 0; i < keys.Length; i++)
                formats.Add(keys[i], values[i]);
            return FormatTemplate(sender, t, formats);
        }

        public static string FormatTemplate(object sender, string t, Dictionary<string, object> formats)
        {
            //Akce ve tvaru {#<akce>#<parametr>} se vyhodnotí a uloží do formats pod klíčem "#<akce>#<parametr>#"
            int pos = t.IndexOf("{#", StringComparison.Ordinal);
            // Three passes: {#action#param#} actions are evaluated into formats, an NVelocity
            // marker hands the text to FormatNVTemplate, and named placeholders then become
            // indexes for String.Format.
            while (pos > -1)
            {
                try
                {
                    // The key is the text up to the next '}', split on '#'. "{#now#yyyy#}" gives
                    // the parts now, yyyy and "", key "now#yyyy" and storage key "#now#yyyy#",
                    // which the last pass finds as "{#now#yyyy#}". A two-part "{#blank#}" is
                    // stored as "#blank#". Parameters therefore cannot contain '#' or '}', and a
                    // tag without a second '#' throws on parts[1].
                    string key = t.Substring(pos + 2);
                    key = key.Split("}".ToCharArray())[0];
                    string[] parts = key.Split(new char[] { '#' });
                    string action = parts[0];
                    string param = parts[1];
                    if (parts.Length > 2)
                        key = action + "#" + param;
                    else
                        key = action;

                    string result = "";
                    // Unknown actions store an empty string.
                    switch (action.ToLower())
                    {
                        case "url":
                            // Only url#root is implemented; other url parameters give "".
                            URL url = new URL(UrlHelper.OriginalUrl);
                            switch (param.ToLower())
                            {
                                case "root":
                                    result = url.RootURL;
                                    break;
                                default:
                                    break;
                            }
                            break;

                        case "global":
                            result = GetGlobalVariable(param);
                            break;

                        case "eval":
                            // eval: param is a C# method body returning string, compiled into
                            // class StormCMS.EvalClass with references to System, System.Web and
                            // the StormCMS and DynamicObjects assemblies in ~/bin. Each evaluation
                            // compiles and loads a new assembly written to disk. Compile errors
                            // return HTML text that lists them along with the generated source.
                            CodeDomProvider codeProvider = CodeDomProvider.CreateProvider("CSharp");
                            CompilerParameters cp = new CompilerParameters();

                            string pathToAssembly = HttpContext.Current.Server.MapPath("~/bin");

                            cp.ReferencedAssemblies.Add("System.dll");
                            cp.ReferencedAssemblies.Add("System.Web.dll");
                            cp.ReferencedAssemblies.Add(Path.Combine(pathToAssembly, "StormCMS.dll"));
                            cp.ReferencedAssemblies.Add(Path.Combine(pathToAssembly, "DynamicObjects.dll"));

                            string dynaCode = @"using System; using System.IO; using System.Web;using System.Collections.Generic;" +
                                @"using DynamicObjects;using StormCMS.Controls;" +
                                @"namespace StormCMS {" +
                                @"public class EvalClass {public string DynamicCode(object sender, HttpContext context, Dictionary<string, object> formats) {"
                                + param + "}   }    }";

                            cp.GenerateInMemory = false;
                            CompilerResults cr;

                            cr = codeProvider.CompileAssemblyFromSource(cp, dynaCode);

                            if (cr.Errors.HasErrors)
                            {
                                result = cr.Errors.Count + "Chyba překladu:";
                                for (int i = 0; i < cr.Errors.Count; i++)
                                    result += "<br/>Line: " + cr.Errors[i].Line + " - " + cr.Errors[i].ErrorText;
                                result += "<br/>Kód:<br/>" + dynaCode;
                            }
                            else
                            {
                                Object assemblyInstance = cr.CompiledAssembly.CreateInstance("StormCMS.EvalClass");

                                try
                                {
                                    // DynamicCode receives sender, the current HttpContext and
                                    // formats. Its exceptions become an HTML error text as the
                                    // result.
                                    result = (string)assemblyInstance.GetType().InvokeMember(
                                        "DynamicCode", BindingFlags.InvokeMethod, null,
                                        assemblyInstance, new object[] { sender, HttpContext.Current, formats });
                                }
                                catch (Exception ex)
                                {
                                    result = "Chyba dynamického kódu: '" + param + "': " + ex.Message + "<br/>" + Environment.NewLine + ex.StackTrace;
                                }
                            }
                            break;

                        case "language":
                        case "lang":
                            result = Language;
                            break;

                        case "dict":
                        case "dictionary":
                            result = CMSHelper.GetDictionary(param);
                            break;

                        case "now":
                            // DateTime.Now.ToString uses the current thread culture, with param as
                            // the format when one is given.
                            if (param == "")
                                result = DateTime.Now.ToString();
                            else
                                result = DateTime.Now.ToString(param);
                            break;

                        case "blank":
                            result = "";
                            break;

                        case "include":
                            result = CMSHelper.GetFileTemplate(param);
                            break;
                    }

                    // An action repeated in the template is evaluated each time, but only its
                    // first result is stored.
                    if (!formats.ContainsKey("#" + key + "#"))
                        formats.Add("#" + key + "#", result);

                    // Continues after the current tag. Results go into formats, not into t, so a
                    // result containing "{#" is not searched.
                    pos = t.IndexOf("{#", pos + 1, StringComparison.Ordinal);
                }
                catch (Exception ex)
                {
                    // A parse error stops formatting and returns an error text: the whole template
                    // in Debug, otherwise the template from the failing tag on.
                    string err;
                    if (Debug)
                        err = "Chyba formátování: '" + t + "': " + ex.Message + "<br/>" + Environment.NewLine + ex.StackTrace;
                    else
                        err = "Chyba formátování: '" + t.Substring(pos) + "': " + ex.Message + "<br/>" + Environment.NewLine + ex.StackTrace;
                    return err;
                }
            }

            // The marker "#!NVELOCITY" anywhere in the text, in any case, sends it through
            // NVelocity with sender added. The output still passes the placeholder step below.
            if (t.ToUpper().Contains("#!NVELOCITY"))
            {
                if (!formats.ContainsKey("sender"))
                    formats.Add("sender", sender);
                t = FormatNVTemplate(t, formats);
            }

            // Each format key maps to its enumeration index. With the keys Title and #now#,
            // "{Title}" becomes "{0}" and "{#now#:…" becomes "{1:…", keeping format specifiers.
            object[] arr = new object[formats.Count];

            {
                int index = 0;
                foreach (KeyValuePair<string, object> pair in formats)
                {
                    //klice nahradime indexy, aby je mohl zpracovat String.Format
                    string start = string.Format("{{{0}:", pair.Key);
                    string full = "{" + pair.Key + "}";
                    if (t.Contains(start))
                        t = t.Replace(start, string.Format("{{{0}:", index));
                    if(t.Contains(full))
                        t = t.Replace(string.Format("{{{0}}}", pair.Key), string.Format("{{{0}}}", index));
                    arr[index] = pair.Value;
                    index++;
                }
            }
            // With no formats, String.Format is skipped, so single braces in the text survive.
            if (formats.Count == 0)
                return t;
            try
            {
                // Other literal braces must be doubled; a stray "{" or "}" makes String.Format
                // throw.
                return String.Format(t, arr);
            }
            catch
            {
                // Outside Debug only the first offending "{x…}" piece is reported: "Hello {Name}"
                // with no Name gives "Chyba formátování: '{Name}'". In Debug the whole text is
                // shown.
                if (!Debug)
                {
                    //find the bad string format piece
                    Regex badPlaceholder = new Regex("\\{\\D");
                    Match result = badPlaceholder.Match(t);
                    if (result.Success)
                    {
                        t = t.Substring(result.Index);
                        if (t.Contains("}"))
                            t = t.Substring(0, t.IndexOf("}") + 1);
                    }
                }
                return "Chyba formátování: '" + t + "'";
            }
        }


        public static string FormatNVTemplate(string t, string[] names, object[] objects)
        {
            // names and objects are paired by index. A duplicate name or a short objects array
            // ends in an error text rather than an exception.
            try
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                for (int i = 0; i < names.Length; i++)
                {
                    dict.Add(names[i], objects[i]);
                }
                return FormatNVTemplate(t, dict);
            }
            catch (Exception ex)
            {
                return "Chyba šablony (NV - vytváření seznamu objektů): " + ex.Message;
            }
        }

        private static NVelocity.App.VelocityEngine _velocityEngine;
        public const string VELOCITY_ENGINE_CONTEXT_KEY = "VelocityEngine";

        //for quick access as StormCMSSystem.velocityEngine
        internal static NVelocity.App.VelocityEngine velocityEngine
        {
            get
            {
                // PerRequest reads HttpContext.Items and yields null outside a request, so
                // FormatNVTemplate then builds a fresh engine for each call.
                switch (VelocityStore)
                {
                    case StormCMS.VelocityStore.PerRequest:
                        if (HttpContext.Current == null)
                            return null;
                        return (NVelocity.App.VelocityEngine)HttpContext.Current.Items[VELOCITY_ENGINE_CONTEXT_KEY];
                    case StormCMS.VelocityStore.Static:
                        return _velocityEngine;
                    default:
                        return null;
                }
            }
            set
            {
                // In PerRequest mode, a value set outside a request is dropped.
                switch (VelocityStore)
                {
                    case StormCMS.VelocityStore.PerRequest:
                        if (HttpContext.Current != null)
                            HttpContext.Current.Items[VELOCITY_ENGINE_CONTEXT_KEY] = value;
                        break;
                    case StormCMS.VelocityStore.Static:
                        _velocityEngine = value;
                        break;
                    default:
                        break;
                }
            }
        }

        public static string FormatNVTemplate(string t, Dictionary<string, object> objects)
        {
            // Builds the NVelocity engine on first use, with the resource manager, file loader and
            // directive manager named by type, and stores it according to VelocityStore. It fills
            // a context from objects and evaluates t. The system instance is exposed as
            // StormCMSSystem, CMS and CMSSystem, and the request as HttpContext, unless objects
            // already uses those names. Errors come back as text.
            try
            {
                NVelocity.App.VelocityEngine ve = velocityEngine;
                if (ve == null)
                {
                    ve = new NVelocity.App.VelocityEngine();

                    // Set some velocity engine properties. First this assembly must be registered. 
                    ExtendedProperties props = new ExtendedProperties();
                    props.AddProperty("resource.manager.class", typeof(ResourceManagerImpl).AssemblyQualifiedName);
                    props.AddProperty("file.resource.loader.class", typeof(FileResourceLoader).AssemblyQualifiedName);
                    props.AddProperty("directive.manager", typeof(NVelocity.Runtime.Directive.DirectiveManager).AssemblyQualifiedName);

                    ve.Init(props);
                    velocityEngine = ve;
                }
                NVelocity.VelocityContext ctx = new NVelocity.VelocityContext();
                foreach (KeyValuePair<string, object> pair in objects)
                    ctx.Put(pair.Key, pair.Value);

                if (!objects.ContainsKey("StormCMSSystem"))
                    ctx.Put("StormCMSSystem", StormCMSSystem.Current);
                if (!objects.ContainsKey("CMS"))
                    ctx.Put("CMS", StormCMSSystem.Current);
                if (!objects.ContainsKey("CMSSystem"))
                    ctx.Put("CMSSystem", StormCMSSystem.Current);

                if (!objects.ContainsKey("HttpContext") && HttpContext.Current != null)
                    ctx.Put("HttpContext", HttpContext.Current);
                System.IO.TextWriter writer = new System.IO.StringWriter();
                // Evaluation locks the engine, so requests sharing the static engine render one at
                // a time.
                lock (ve) { ve.Evaluate(ctx, writer, "", t); }
                return writer.ToString();
            }
            catch (Exception ex)
            {
                return "Chyba šablony (NV): " + ex.Message;
            }
        }

        /// <summary>
        /// Přidá lightbox funkcionalitu na cílovou stránku
        /// </summary>
        /// <param name="page">Stránka, na kterou se lightbox přidá</param>
        public static void AddLightBox(Page page)
        {
        }

        /// <summary>
        /// Přidá k ovládacímu prvku vyskakovací menu zobrazované při najetí myší (jQuery hoverIntent)
        /// </summary>
        /// <param name="parent">Rodič, do kterého se vloží skript</param>
        /// <param name="popupControl">Control zobrazovaný při najetí</param>
        /// <param name="hoverControl">Control, na jehož najetí se popupControl zobrazí</param>
        public static void AddHoverMenu(Control parent, Control popupControl, Control hoverControl)
        {
            // Emits an inline script that loads the 'jQuery' and 'jquery.hoverIntent' modules
            // through require. It shows popupControl on hover, with a 500 ms timeout, and adds the
            // edit-hover class to hoverControl meanwhile. Both controls must already be in the
            // page tree, because their ClientIDs are read at this point.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<script type='text/javascript'>");
            sb.Append("require([ 'jQuery', 'jquery.hoverIntent' ], function () { ");
            sb.Append("$('#");
            sb.Append(hoverControl.ClientID);
            sb.AppendLine("').hoverIntent(");
            sb.AppendLine("{");
            sb.AppendLine(" timeout: 500,");
            sb.AppendLine(" over: function() { ");
            sb.Append("   $('#");
            sb.Append(popupControl.ClientID);
            sb.AppendLine("').show(); ");
            sb.Append("   $('#");
            sb.Append(hoverControl.ClientID);
            sb.AppendLine("').addClass('edit-hover'); ");
            sb.AppendLine(" }, ");
            sb.AppendLine(" out: function() { ");
            sb.Append("   $('#");
            sb.Append(popupControl.ClientID);
            sb.AppendLine("').hide(); ");
            sb.Append("   $('#");
            sb.Append(hoverControl.ClientID);
            sb.AppendLine("').removeClass('edit-hover'); ");
            sb.AppendLine(" } }); ");
            sb.AppendLine(" }); ");
            sb.AppendLine("</script>");
            parent.Controls.Add(new LiteralControl(sb.ToString()));
        }

        public static void AddButtonConfirm(Control b, string text)
        {
            // Single quotes in text are replaced by double quotes to keep the single-quoted
            // JavaScript literal intact: "Delete 'x'?" gives confirm('Delete "x"?'). Only Button,
            // HtmlButton and HtmlAnchor get the handler; other controls are left unchanged.
            string clientScript = "if (!confirm('" + text.Replace("'", "\"") + "')) return false;";

            if (b is Button)
                ((Button)b).OnClientClick = clientScript;

            if (b is HtmlButton)
                ((HtmlButton)b).Attributes.Add("onclick", clientScript);

            if (b is HtmlAnchor)
                ((HtmlAnchor)b).Attributes.Add("onclick", clientScript);
        }

        public static void AddClientMessage(Page page, string message, string templateFile, int timeout = 5000, string changeUrl = "")
        {
            string script = "";
            // With the jQueryGritterMessages setting, a message with changeUrl is stored in the
            // session as ClientMessageObject and the browser is redirected without ending the
            // response; without changeUrl, a gritter notice is scheduled on document ready.
            // Without the setting, a plain alert is used, and changeUrl is followed by setting
            // document.location.
            if (Settings.AsBool(CMSSettings.SettingsType.jQueryGritterMessages))
            {
                if (changeUrl != "")
                {
                    ClientMessageObject obj = new ClientMessageObject(" ", message, "", timeout);
                    page.Session["ClientMessageObject"] = obj;
                    page.Response.Redirect(changeUrl, false);
                    return;
                }
                script = "$(document).ready(function() { " +
                      "$.gritter.add({ title: ' ', text: '" + message + "', sticky: false, time: '" + timeout + "'}); " +
                      "})";
            }
            else
            {
                // For the alert, <br> variants become line breaks and other tags are stripped.
                // Backslash, double quote and line breaks are then escaped for the JavaScript
                // string.
                message = message.Replace("<br>", Environment.NewLine);
                message = message.Replace("<br/>", Environment.NewLine);
                message = message.Replace("<br />", Environment.NewLine);
                message = StormCMSSystem.RemoveHtml(message);
                script = "alert(\"" + message.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n") + "\");" + Environment.NewLine;
                if (changeUrl != "")
                    script = script + "document.location=\"" + changeUrl + "\";" + Environment.NewLine;
            }
            // The message doubles as the script key, so the same message is registered only once
            // per page.
            page.ClientScript.RegisterStartupScript(typeof(StormCMSSystem), message, script, true);
        }

        public static HtmlInputHidden AddAntiSpam(Control c)
        {
            // The hidden field gets the encrypted issue time only on the first load; on postback
            // it keeps its posted value. A LiteralControl cannot hold children, so in that case
            // the field is returned without being added.
            HtmlInputHidden inp = new HtmlInputHidden();
            if (!c.Page.IsPostBack)
                inp.Value = GetAntiSpamValue();
            if (!(c is LiteralControl))
                c.Controls.Add(inp);
            return inp;
        }

        public static string GetAntiSpamValue()
        {
            // Encrypts the local time as "yyyyMMdd HHmmss"; CheckAntiSpam decrypts it and compares
            // it with the current time.
            return GlobalLib.SecurityCrypt.EncryptText(System.DateTime.Now.ToString("yyyyMMdd HHmmss"));
        }

        public static void UpdateAntiSpam(HtmlInputHidden antiSpamInput)
        {
            // Fills the field only when it is empty.
            if (string.IsNullOrEmpty(antiSpamInput.Value))
                antiSpamInput.Value = GetAntiSpamValue();
        }

        /// <summary>
        /// Check anti spam value, return true false
        /// </summary>
        /// <param name="antiSpamInput">AntiSpam input</param>
        /// <param name="seconds">Min value in seconds</param>
        /// <returns></returns>
        /// <remarks>HtmlInputHidden</remarks>
        public static bool CheckAntiSpam(HtmlInputHidden antiSpamInput, int seconds)
        {
            // Rejects a form sent sooner than seconds after the value was issued: issued at
            // 10:00:00 and checked at 10:00:04 with seconds = 5 gives false. seconds <= 0 disables
            // the check. An undecryptable or unparsable value is logged and rejected.
            if (seconds <= 0)
                return true;
            try
            {
                DateTime old = DateTime.ParseExact(GlobalLib.SecurityCrypt.DecryptText(antiSpamInput.Value), "yyyyMMdd HHmmss", new System.Globalization.CultureInfo("cs-CZ", true));
                if (System.DateTime.Now.Subtract(old).TotalSeconds < seconds)
                    return false;
            }
            catch (Exception ex)
            {
                LogException(new Exception("Chyba zpracování data pro AntiSpam.", ex));
                return false;
            }
            return true;
        }

        public static bool CheckAntiSpam(string value, int seconds)
        {
            // Same check on a raw value, but without the seconds <= 0 shortcut; with 0, any past
            // time passes.
            try
            {
                DateTime old = DateTime.ParseExact(GlobalLib.SecurityCrypt.DecryptText(value), "yyyyMMdd HHmmss", new System.Globalization.CultureInfo("cs-CZ", true));
                if (System.DateTime.Now.Subtract(old).TotalSeconds < seconds)
                    return false;
            }
            catch (Exception ex)
            {
                LogException(new Exception("Chyba zpracování data pro AntiSpam.", ex));
                return false;
            }
            return true;
        }

        public static void PDFPrint(string dstFile, string configFile, string templateFile, DObject[] objs, Dictionary<string, object> formats)
        {
            // Opens the template PDF for import, appends a copy of its first page for each object
            // and draws text on it from the config file. Config lines have the form
            // text;font;size;styles;color;x;y[;text…]; empty lines and lines starting with // are
            // skipped. The document is saved once at the end.
            if (formats == null)
                formats = new Dictionary<string, object>();
            PdfDocument src = PdfReader.Open(templateFile, PdfDocumentOpenMode.Import);
            PdfDocument dst = new PdfDocument();

            // Only the first template page is used. Import mode is needed to add its pages to
            // another document.
            PdfPage srcPage = src.Pages[0];
            foreach (DObject obj in objs)
            {
                XGraphics graph = XGraphics.FromPdfPage(dst.AddPage(srcPage));

                // The config is read again and formatted for every object.
                string contents = File.ReadAllText(configFile); 

                bool useNvTemplate = false;
                // A "!NVELOCITY" marker makes the current obj available to the template under
                // "obj".
                if (contents.ToUpper().Contains("!NVELOCITY"))
                {
                    useNvTemplate = true;
                    if (!formats.ContainsKey("obj"))
                        formats.Add("obj", obj);
                    else
                        formats["obj"] = obj;
                }

                if (!useNvTemplate)
                    contents = FormatTemplate(Current, contents, obj, formats);
                else
                    contents = FormatNVTemplate(contents, formats);

                foreach (string line in contents.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (line.Trim().StartsWith("//") || line.Trim() == "")
                        continue;

                    //format radku: text;font;velikost;parametry;barva;x;y[;text s ';']
                    string[] par = line.Split(new char[] { ';' });
                    try
                    {
                        int pad = -1;
                        StringAlignment align = StringAlignment.Near;
                        XFontStyleEx fontStyle = XFontStyleEx.Regular;

                        // Styles are a comma list. "pad:N" left-pads the text to N characters, and
                        // alignright, alignleft and aligncenter set the alignment. Any other entry
                        // must be an XFontStyleEx member name in its exact case, e.g. Bold, and is
                        // combined by OR.
                        foreach (string param in par[3].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (param.ToLower().StartsWith("pad:"))
                                pad = Convert.ToInt32(param.Substring("pad:".Length));
                            else
                                switch (param.ToLower())
                                {
                                    case "alignright":
                                        align = StringAlignment.Far;
                                        break;
                                    case "alignleft":
                                        align = StringAlignment.Near;
                                        break;
                                    case "aligncenter":
                                        align = StringAlignment.Center;
                                        break;
                                    default:
                                        fontStyle = fontStyle | (XFontStyleEx)Enum.Parse(typeof(XFontStyleEx), param);
                                        break;
                                }
                        }

                        Color color;
                        // A colour "#RRGGBB" is parsed as three hex pairs, e.g. "#FF8000" gives
                        // 255, 128, 0. Other values go to Color.FromName, which returns a colour
                        // with ARGB 0 for unknown names.
                        if (par[4].StartsWith("#"))
                            color = Color.FromArgb(int.Parse(par[4].Substring(1, 2), NumberStyles.HexNumber),
                                int.Parse(par[4].Substring(3, 2), NumberStyles.HexNumber),
                                int.Parse(par[4].Substring(5, 2), NumberStyles.HexNumber));
                        else
                            color = Color.FromName(par[4]);
                        XPdfFontOptions opt = new XPdfFontOptions(PdfFontEncoding.Unicode, PdfFontEmbedding.Default);
                        XFont font = new XFont(par[1], Convert.ToSingle(par[2]), fontStyle, opt);
                        XBrush brush = new XSolidBrush(XColor.FromArgb(color.A, color.R, color.G, color.B));
                        string text = par[0];
                        // An empty first field with more fields rejoins the fields from the eighth
                        // on with ';', so the text may contain semicolons:
                        // ";Arial;10;Bold;black;50;60;a;b" prints "a;b". With exactly seven fields
                        // the text stays empty.
                        if (text == "" && par.Length > 6)
                        {
                            text = "";
                            for (int i = 7; i < par.Length; i++)
                                text += (text == "" ? par[i] : ";" + par[i]);
                        }
                        if (pad > 0 && text.Length < pad)
                            text = text.PadLeft(pad);
                        // Coordinates are parsed in the current culture by Convert.ToSingle.
                        float x = Convert.ToSingle(par[5]);
                        float y = Convert.ToSingle(par[6]);
                        // Text is split at real line breaks or at the two characters "\n", and
                        // each further line is drawn font.Height lower.
                        foreach (string textLine in text.Split(new string[] { Environment.NewLine, @"\n" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            float extra = 0;
                            // Right and centre alignment are emulated by moving x left by the full
                            // or half measured width, so x marks the right edge or the centre of
                            // the text.
                            if (align == StringAlignment.Center)
                                extra = (float)graph.MeasureString(textLine, font).Width / 2;
                            else if (align == StringAlignment.Far)
                                extra = (float)graph.MeasureString(textLine, font).Width;

                            XPoint point = new XPoint((x - extra), y);
                            graph.DrawString(textLine, font, brush, point);
                            y += font.Height;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any bad line aborts the whole print, with the line text in the message.
                        throw new Exception(string.Format("Chyba definice tisku: '{0}'", line), ex);
                    }
                }
            }
            dst.Save(dstFile);
        }

        public static void PDFPrint(string dstFile, string configFile, string templateFile, DObject obj, Dictionary<string, object> formats)
        {
            // Single-object form of PDFPrint.
            PDFPrint(dstFile, configFile, templateFile, new DObject[] { obj }, formats);
        }
    }
}
