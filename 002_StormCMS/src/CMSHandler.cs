/*
 * Routes requests that carry a cm_action query value to CMS actions: image caching and serving,
 * file upload and download, banner and cloud click redirects, XML product feeds, object copying,
 * web service dispatch, and the debug, certificate and error pages. ProcessRequest and the static
 * ProcessRequestStatic share one dispatcher. It first rebuilds the request URL, preferring a
 * rewritten path stored in context.Items, then hands ajax_ and res_ prefixed actions to other
 * handlers and switches on the rest. Most helpers write straight to the response, and many finish
 * it with Response.End or Redirect(..., true). ProcessRequestStatic returns false when there is no
 * cm_action or the action is unknown, so a caller can fall back to normal page handling.
 */
using System;
using System.IO;
using System.Data;
using System.Configuration;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml.Serialization;
using System.Web.Services;
using System.Web.Services.Protocols;

using EvnoTia;

using DynamicObjects;

using Ionic.Zip;

namespace StormCMS
{
    /// <summary>
    /// Serves both as an HTTP handler and as an HTTP module. IRequiresSessionState makes
    /// context.Session available to the handler, which the error, debuginfo and reload actions read
    /// or abandon.
    /// </summary>
    public class CMSHandler : IHttpModule, System.Web.IHttpHandler, System.Web.SessionState.IRequiresSessionState
    {
        public CMSHandler()
        {
        }

        /// <summary>
        /// The class has no per-request instance fields, so ASP.NET may reuse one instance for many
        /// requests.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            // The bool result of the dispatcher is dropped here; only callers of
            // ProcessRequestStatic can see whether the action was handled.
            ProcessRequestStatic(context);
        }

        /// <summary>
        /// Checks a request before an action runs. When secure is set, the full request URL must
        /// pass CheckSecureRequest (the 'mac' check). Every named parameter must then be non-empty.
        /// It does not stop at the first failure: it writes one message per problem, so a request
        /// missing two parameters gets two lines. It returns false if anything failed. Example:
        /// names = "userId" with no userId in the request writes one message and returns false.
        /// </summary>
        static bool checkRequestedParams(HttpContext context, bool secure, params string[] names)
        {
            bool ok = true;

            if (secure && !StormCMSSystem.CheckSecureRequest(context.Request.Url.ToString()))
            {
                context.Response.Write("Chybný dotaz služby 'mac' <br />");
                ok = false;
            }
            foreach (string s in names)
            {
                if (string.IsNullOrEmpty(context.Request[s]))
                {
                    context.Response.Write(string.Format("Chybí povinný parametr '{0}' <br />", s));
                    ok = false;
                }
            }
            return ok;
        }
        /// <summary>
        /// Vytvoří náhledy pro obrázky v podadresáři
        /// </summary>
        /// <param name="dir">Podadresář (např. 1024x768)</param>
        /// <param name="fileRoot">Kořen (Url)</param>
        /// <param name="width">šířka náhledu pro vícesobné obrázky</param>
        /// <param name="height">výška náhledu pro vícesobné obrázky</param>
        static void preCacheImages(string dir, string fileRoot, int width, int height, HttpContext context)
        {
            // fileRoot is tried first as a physical directory. If none exists there, it is mapped
            // as a virtual path, so both "C:\\site\\files" and "~/files" are accepted.
            string fullRoot = Path.GetFullPath(fileRoot);
            if (!Directory.Exists(fullRoot))
                fullRoot = context.Server.MapPath(fileRoot);

            DirectoryInfo di = new DirectoryInfo(Path.Combine(fullRoot, dir));


            context.Response.Write("... " + di.FullName + "<br />");

            // Files are gathered into a list keyed and sorted by name. A name already added by an
            // earlier pattern would make Add throw ArgumentException and stop the walk.
            SortedList<string, FileInfo> files = new SortedList<string, FileInfo>();
            foreach (FileInfo fi in di.GetFiles("*.jpg"))
                files.Add(fi.Name, fi);
            foreach (FileInfo fi in di.GetFiles("*.jpeg"))
                files.Add(fi.Name, fi);
            foreach (FileInfo fi in di.GetFiles("*.png"))
                files.Add(fi.Name, fi);
            foreach (FileInfo fi in di.GetFiles("*.gif"))
                files.Add(fi.Name, fi);
            foreach (FileInfo fi in di.GetFiles("*.bmp"))
                files.Add(fi.Name, fi);
            

            // Builds the virtual folder URL with exactly one slash between parts. Example:
            // fileRoot "~/files" and dir "gallery" give "~/files/gallery/", and each image becomes
            // "~/files/gallery/photo.jpg".
            string virtualDir = fileRoot;
            if (virtualDir != "" && !virtualDir.EndsWith("/")) virtualDir += "/";
            virtualDir += dir;
            if (virtualDir != "" && !virtualDir.EndsWith("/")) virtualDir += "/";

            foreach (FileInfo fi in files.Values)
            {
                // The returned URL is discarded. The call is made only for what GetCachedImageURL
                // does while resolving an image at this width and height.
                StormCMSSystem.GetCachedImageURL(virtualDir + fi.Name, width, height);
            }

            // Recursion keeps fileRoot fixed and extends only the relative dir. Example: ""
            // becomes "a" for subfolder a, and "a/b" one level deeper. This means every level
            // resolves against the same root.
            if (dir != "") dir += "/";
            foreach (DirectoryInfo subdi in di.GetDirectories())
            {
                preCacheImages(dir + subdi.Name, fileRoot, width, height, context);
            }
        }

        /// <summary>
        /// Decides whether a product may appear in the feed. The ZboziCzDisabledIds setting is a
        /// semicolon list of ids, and a leading ';' is added so each id can be matched as ";id;".
        /// An id therefore matches only when a ';' follows it in the setting. An empty setting
        /// leaves just ";", and every product passes. Otherwise the product's own key is checked,
        /// then its WM04_id category, then each parent through WM04_WM04_id. Example: setting "12;"
        /// with product 5 in category 12 returns false.
        /// </summary>
        static bool checkZboziProduct(DObject product)
        {
            string disabledIds = ";" + StormCMSSystem.Settings[CMSSettings.SettingsType.ZboziCzDisabledIds];
            if (disabledIds == ";") return true;
            if (disabledIds.Contains(";" + product.PrimaryKey + ";")) return false;
            product = product["WM04_id"].LinkObject;
            while (product != null)
            {
                if (disabledIds.Contains(";" + product.PrimaryKey + ";")) return false;
                product = product["WM04_WM04_id"].LinkObject;
            }
            return true;
        }

        /// <summary>
        /// Returns a semicolon-terminated list of cached image URLs, for example "a.jpg;b.jpg;".
        /// The list holds the WM03_Gallery rows for ModuleKey, limited to TreeId or to rows with no
        /// tree when TreeId is empty, in WM03_Index order. Width and height default to the upload
        /// maximums from settings. PreviewWidth and PreviewHeight override them, and
        /// Convert.ToInt32 throws on a non-numeric value.
        /// </summary>
        static void getGalleryImages(HttpContext context)
        {
            context.Response.Clear();
            context.Response.ContentType = "text/html; charset=utf-8;";
            context.Response.StatusCode = 200;
            context.Response.Write("");
            int width = Convert.ToInt32(StormCMSSystem.Settings[CMSSettings.SettingsType.MaxUploadImageWidth]);
            int height = Convert.ToInt32(StormCMSSystem.Settings[CMSSettings.SettingsType.MaxUploadImageHeight]);

            if (context.Request["PreviewWidth"] != null)
                width = Convert.ToInt32(context.Request["PreviewWidth"]);
            if (context.Request["PreviewHeight"] != null)
                height = Convert.ToInt32(context.Request["PreviewHeight"]);

            ISelect sel = EvnoTia.StormSystem.Binder["WM03_Gallery"].Where("WM03_ModuleKey={0}", context.Request["ModuleKey"]);
            if (context.Request["TreeId"] != null && context.Request["TreeId"] != "")
                sel = sel.Where("WM03_WM04_id={0}", context.Request["TreeId"]);
            else sel = sel.Where("WM03_WM04_id IS NULL");
            sel = sel.Order("WM03_Index");
            foreach (DynamicObjects.DObject obj in sel.Objects)
            {
                context.Response.Write(StormCMSSystem.GetCachedImageURL(obj["Image"].AsStringN, width, height) + ";");
            }
            context.Response.End();
        }
        /// <summary>
        /// Sends a file as an attachment. The src value may carry the download name after '#'.
        /// Example: "/upload/a1.pdf#Report.pdf" sends /upload/a1.pdf named Report.pdf. Without a
        /// '#', the name comes from a '#' in the request URL or defaults to the file's own name. A
        /// non-empty filename parameter overrides both.
        /// </summary>
        static void getFile(HttpContext context)
        {
            string f = context.Server.UrlDecode(context.Request["src"]);
            string fn = Path.GetFileName(f);
            if (f.Contains("#"))
            {
                fn = f.Split("#".ToCharArray())[1];
                f = f.Split("#".ToCharArray())[0];
            }
            else if (context.Request.Url.ToString().Contains("#"))
            {
                fn = context.Request.Url.ToString().Split("#".ToCharArray())[1];
            }
            if (!string.IsNullOrEmpty(context.Request["filename"])) fn = context.Request["filename"];
            string folder = Path.GetFullPath(context.Server.MapPath(StormCMSSystem.UploadDir));
            string path = Path.GetFullPath(context.Server.MapPath(f));
            // The resolved path must lie inside the upload folder. The separator is appended to
            // the folder first, so a sibling such as "upload2" does not pass a plain prefix test
            // against "upload". Anything outside throws.
            if (!path.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                throw new Exception(string.Format("Soubor '{0}' není ve složce '{1}'", f, StormCMSSystem.UploadDir));
            context.Response.ContentType = "application/octet-stream";
            // The download name is placed inside the quoted filename value of the
            // Content-Disposition header.
            context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + fn + "\"");
            context.Response.TransmitFile(path);
        }
        
        /// <summary>
        /// Fetches the text of targeturl on the server and writes it into the response. This runs
        /// only when a 'mac' parameter is present and the raw URL passes CheckSecureRequest, or
        /// when the request is local. The encoding parameter picks the decoder, defaulting to
        /// UTF-8; Encoding.GetEncoding throws for an unknown name. Setting Proxy to null makes
        /// WebClient connect directly.
        /// </summary>
        static void proxyUrl(HttpContext context)
        {
            context.Response.Clear();
            context.Response.ContentType = "text/html; charset=utf-8;";
            context.Response.StatusCode = 200;

            bool secure = false;
            if (!string.IsNullOrEmpty(context.Request["mac"]))
                secure = StormCMSSystem.CheckSecureRequest(context.Request.RawUrl);

            if (secure || context.Request.IsLocal)
            {
                if (context.Request["targeturl"] != null && context.Request["targeturl"] != "")
                {
                    string url = context.Server.UrlDecode(context.Request["targeturl"]);

                    WebClient cli = new WebClient();

                    cli.Proxy = null;
                    if (context.Request["encoding"] != null && context.Request["encoding"] != "")
                        cli.Encoding = Encoding.GetEncoding(context.Request["encoding"]);
                    else cli.Encoding = Encoding.UTF8;

                    context.Response.Write(cli.DownloadString(url));
                }
                else context.Response.Write("Chybí povinný parametr 'targeturl'");
            }
            else context.Response.Write(string.Format("Není lokální přístup: {0}", context.Request.UserHostAddress));
            context.Response.End();
        }
        /// <summary>
        /// Duplicates a stored object. The user needs editor rights on the source. All fields
        /// except id and NiceUrl are copied, then optionally the chosen slave collections, then the
        /// localization rows. The response redirects to the new object's detail page, or writes a
        /// message when a parameter is missing, the object is not found or rights are lacking.
        /// </summary>
        static void objectCopy(HttpContext context)
        {
            if (!string.IsNullOrEmpty(context.Request["objectname"]) && !string.IsNullOrEmpty(context.Request["objectid"]))
            {
                DObject obj = EvnoTia.StormSystem.Binder.GetObject(context.Request["objectname"], context.Request["objectid"]);
                if (obj != null)
                {

                    if (!StormCMSSystem.HasEditorRights(obj, obj.Name, ""))
                    {
                        context.Response.Write("Nedostatečná oprávnění");
                        return;
                    }

                    DObject newobj = EvnoTia.StormSystem.Binder.NewObject(context.Request["objectname"]);
                    newobj.CopyFrom(obj, "id", "NiceUrl");

                    if (!string.IsNullOrEmpty(context.Request["slaves"]))
                    {
                        // The slaves list gets a leading ';' and is lowercased. A reference is
                        // copied when its name, its object name, or its object name without the
                        // binder prefix appears as ";x;". Example: "Photos;" becomes ";photos;"
                        // and matches a slave object named with a prefix plus "Photos". A last
                        // entry with no trailing ';' is not matched.
                        string slaves = ";" + context.Request["slaves"].ToLower();
                        foreach (DReferenceDefinition rdef in obj.Definition.Slaves)
                        {
                            if (
                                slaves.Contains(string.Format(";{0};", rdef.Name.ToLower())) ||
                                slaves.Contains(string.Format(";{0};", rdef.ObjectDefinition.Name.ToLower())) ||
                                slaves.Contains(string.Format(";{0};", rdef.ObjectDefinition.Name.Substring(EvnoTia.StormSystem.Binder.PrefixLength).ToLower()))
                            )
                            {
                                foreach (DObject sobj in obj.Slaves[rdef])
                                {
                                    // Each copied slave row is created under the new object. Its
                                    // id and its key field are not copied, so the row links to the
                                    // new parent instead of the source.
                                    newobj.Slaves.NewObject(rdef, true).CopyFrom(sobj, "id", rdef.KeyFieldName);
                                }
                            }
                        }
                    }

                    // The new object is saved first so that it has a primary key. The localization
                    // copies below store that key in L_id.
                    newobj.Save();

                    foreach (DFieldDefinition fdef in newobj.Definition.Fields.Values)
                    {
                        // For each field, localization rows belonging to the source object and
                        // that field (object and property names lowercased) are copied. Each copy
                        // has L_id pointing at the new object, so translations carry over.
                        foreach (DObject locobj in EvnoTia.StormSystem.Binder["WM09_Localization"].Where("WM09_L_id={0} AND WM09_Object={1} AND WM09_Property={2}", obj.PrimaryKey, obj.Name.ToLower(), ((System.ComponentModel.MemberDescriptor)fdef).Name.ToLower()).Objects)
                        {
                            DObject lc = EvnoTia.StormSystem.Binder.NewObject("WM09_Localization");
                            lc.CopyFrom(locobj, "id", "L_id");
                            lc["L_id"].Value = newobj.PrimaryKey;
                            lc.Save();
                        }
                    }

                    context.Response.Redirect(StormCMSSystem.GetDetailHref(context.Request["objectname"], newobj.PrimaryKey.ToString()), true);
                }
                else context.Response.Write(string.Format("Nenalezen objekt '{0}' id: '{1}'", context.Request["objectname"], context.Request["objectid"]));
            }
            else context.Response.Write("Chybí povinný parametr 'objectname' nebo 'objectid'");
        }

        /// <summary>
        /// Counts a tag-cloud click and forwards the visitor. The object is saved before the
        /// redirect because Redirect(..., true) ends the response.
        /// </summary>
        static void cloudRedirect(HttpContext context)
        {
            DObject cloud = EvnoTia.StormSystem.Binder.GetObject("WM20_Cloud", context.Request["id"]);
            cloud["Clicks"].Value = cloud["Clicks"].AsInt32N + 1;
            cloud.Save();

            context.Response.Redirect(cloud.ToString("{Url}"), true);
        }
        /// <summary>
        /// Logs a banner click and redirects to the banner's Url. An unknown id produces an empty
        /// response.
        /// </summary>
        static void bannerRedirect(HttpContext context)
        {
            DynamicObjects.DObject banner = EvnoTia.StormSystem.Binder.GetObject("WM22_Banner", context.Request["id"]);
            if (banner != null)
            {
                DynamicObjects.DObject collect = banner["WM21_id"].LinkObject;

                int credit = 0;
                // Only pay-per-click collections are charged. A charge (credit = 1) applies when
                // this IP has no earlier click for the collection, or its latest click is more
                // than one day old. Example: a repeat 30 hours later gives TotalDays 1.25 > 1 and
                // is charged; a repeat after 2 hours is not. The collection's Credit is reduced
                // only while above zero, so this path never takes it below zero.
                if (collect["PPC"].AsBoolNullFalse)
                {//zvedn úvěr, jen když je to poked z jiné IP nebo od posledního poku uběhl den
                    ISelect sel = EvnoTia.StormSystem.Binder["WM23_BannerClicks"].Where("WM23_WM21_id={0} AND WM23_IP={1}", collect.PrimaryKey, context.Request.UserHostAddress).Top(1).Order("WM23_Date DESC");
                    if (sel.Objects.Count == 0 || DateTime.Now.Subtract(sel.Objects[0]["Date"].AsDateTime).TotalDays > 1)
                    {
                        credit = 1;
                        if (collect["Credit"].AsInt32N > 0)
                        {
                            collect["Credit"].Value = collect["Credit"].AsInt32N - 1;
                            collect.Save();
                        }
                    }
                }

                // Every click is recorded, whether charged or not. The stored Credit of 0 or 1
                // shows which case applied.
                DynamicObjects.DObject newBannerClicks = banner.Slaves.NewObject("WM23_BannerClicks", "", true);
                newBannerClicks["Date"].Value = DateTime.Now;
                newBannerClicks["WM21_id"].Value = collect.PrimaryKey;
                newBannerClicks["IP"].Value = context.Request.UserHostAddress;
                newBannerClicks["Credit"].Value = credit;
                newBannerClicks.Save();

                // With newwindow=true, a script opens the banner URL in a new window and sends the
                // current page back to the referrer, instead of redirecting.
                if (context.Request["newwindow"] == "true")
                {
                    context.Response.Write("<script>window.open('" + banner.ToString("{Url}") + "','_blank');document.location='" + context.Request.UrlReferrer.ToString() + "';</script>");

                }
                else context.Response.Redirect(banner.ToString("{Url}"), true);
            }
        }

        /// <summary>
        /// Exposes any loaded class as an ASMX-style web service without an .asmx file. The name
        /// parameter must be a full type name. The first loaded assembly that defines it wins.
        /// </summary>
        static void getWebService(HttpContext context)
        {
            if (string.IsNullOrEmpty(context.Request["name"]))
            {
                context.Response.Write("Chybí povinný parametr 'name' ");
                return;
            }

            string typeName = context.Request["name"];
            Type type = null;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                Type t = assembly.GetType(typeName);
                if (t != null)
                {
                    type = t;
                    break;
                }
            }
            if (type == null)
            {
                context.Response.Write(string.Format("Nenalezena třída '{0}' ", typeName));
                return;
            }
            // Calls WebServiceHandlerFactory's non-public CoreGetHandler through reflection,
            // passing the type, the context, the request and the response. This builds the same
            // handler ASP.NET would build for a service file. If no method with exactly this
            // signature exists, GetMethod returns null and Invoke throws.
            System.Web.IHttpHandler handler = (System.Web.IHttpHandler)typeof(WebServiceHandlerFactory).GetMethod("CoreGetHandler", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(Type), typeof(HttpContext), typeof(HttpRequest), typeof(HttpResponse) }, null).Invoke(new WebServiceHandlerFactory(), new object[] { type, context, context.Request, context.Response });
            handler.ProcessRequest(context);
        }

        /// <summary>
        /// Activates an account. The URL must pass the mac check and name userId. LoginDisabled is
        /// then set to 0 and saved, and the user is redirected to the decoded redirecturl or to the
        /// site root.
        /// </summary>
        static void confirmRegistration(HttpContext context)
        {
            if (checkRequestedParams(context, true, "userId"))
            {
                var user = StormCMSSystem.Binder.GetObject("SD21_User", context.Request["userId"]);
                user["LoginDisabled"].Value = 0;
                user.Save();

                if (!string.IsNullOrEmpty(context.Request["redirecturl"]))
                {
                    context.Response.Redirect(context.Server.UrlDecode(context.Request["redirecturl"]), true);
                }
                else context.Response.Redirect("/", true);

            }
        }
        /// <summary>
        /// Builds a diagnostic page for editors. It has a link that toggles debug mode through the
        /// setdebug action, then each session value except DebugLog, HTML-encoded. The DebugLog
        /// entry is written last, as it is stored.
        /// </summary>
        static void debugInfo(HttpContext context)
        {
            if (!StormCMSSystem.HasEditorRights(null, "", ""))
            {
                context.Response.Write("Nedostatečná oprávnění");
                return;
            }
            context.Response.Clear();
            context.Response.ContentType = "text/html; charset=utf-8;";
            context.Response.StatusCode = 200;

            context.Response.Write("<h2>Debug info</h2><br/><br/>" + Environment.NewLine);
            context.Response.Write("<div>" + Environment.NewLine);
            if (StormCMSSystem.Debug)
                context.Response.Write("<a href=\"cmssystem.aspx?cm_action=setdebug&value=false\">Disable debug</a>" + Environment.NewLine);
            else context.Response.Write("<a href=\"cmssystem.aspx?cm_action=setdebug&value=true\">Enable debug</a>" + Environment.NewLine);

            context.Response.Write("<h3>Session</h3><br/><br/>" + Environment.NewLine);
            if (context.Session == null)
                context.Response.Write("Session is NULL" + Environment.NewLine);
            else
            {
                foreach (string key in context.Session.Keys)
                {
                    if(key != "DebugLog")
                    {
                        if (context.Session[key] == null)
                            context.Response.Write(HttpUtility.HtmlEncode(key) + "=NULL<br>" + Environment.NewLine);
                        else context.Response.Write(HttpUtility.HtmlEncode(key) + "=" + HttpUtility.HtmlEncode(context.Session[key].ToString()) + "<br>" + Environment.NewLine);
                    }
                }

                context.Response.Write("<b>Debug log</b><br /><br />" + Environment.NewLine);
                if (context.Session["DebugLog"] != null)
                    context.Response.Write(context.Session["DebugLog"].ToString());
            }
            context.Response.Write("</div>" + Environment.NewLine);
            context.Response.End();
        }
        /// <summary>
        /// Produces an XML feed for action and keeps it in ~/files/{action}.xml, or .zip when
        /// zipped is present. A cached file younger than one day is served as it is. Otherwise the
        /// file is rebuilt from a template and then served. With fullTemplate the whole document
        /// comes from the template; without it, each visible catalog product is rendered through
        /// the template inside a &lt;shop&gt; element.
        /// </summary>
        public static void xmlFeed(HttpContext context, string action, bool fullTemplate)
        {
            string fullTemplatePath = String.Format("~/content/cz/DefaultTemplates/{0}.html", action);
            string feedtemplate = "";

            fullTemplatePath = HttpContext.Current.Server.MapPath(fullTemplatePath);

            // Only the presence of zipped counts. Any value, even an empty one, selects ZIP output
            // and the .zip cache file.
            bool zipped = context.Request["zipped"] != null;

            context.Response.Clear();
            if (zipped)
            {
                context.Response.ContentType = "application/zip;";
                context.Response.AddHeader("Content-Disposition", "attachment; filename=\"export.zip\"");
            }
            else context.Response.ContentType = "text/xml; charset=utf-8;";
            
            context.Response.StatusCode = 200;

            if (StormCMSSystem.Settings[CMSSettings.SettingsType.Debug].ToUpper() == "TRUE")
                StormSystem.LogMessage(LogType.Info, string.Format("Request XML pro {0} Client: {1}", action, context.Request.UserHostAddress), string.Format("Client Url: {0} ({1})", context.Request.UserHostName, context.Request.UserHostAddress));

            string path = HttpContext.Current.Server.MapPath("~/files/" + action + ".xml");
            if (zipped) path = HttpContext.Current.Server.MapPath("~/files/" + action + ".zip");
            if (File.Exists(path))
            {
                // The cache is dropped when its last write plus one day is earlier than now, or
                // when rebuild is given. Example: written 25 hours ago it is deleted and rebuilt;
                // written 3 hours ago it is streamed and the response ends.
                if (File.GetLastWriteTime(path).AddDays(1) < DateTime.Now || !string.IsNullOrEmpty(context.Request["rebuild"]))
                {
                    if (StormCMSSystem.Debug)
                        StormSystem.LogMessage(LogType.Info, "Delete XML pro " + action, string.Format("Client Url: {0} ({1})<br />Time: {2:dd.MM.yyyy HH:mm:ss}", context.Request.UserHostName, context.Request.UserHostAddress, File.GetLastWriteTime(path)));
                    File.Delete(path);
                }
                else
                {
                    context.Response.WriteFile(path);
                    context.Response.End();
                    return;
                }
            }


            if (StormCMSSystem.Settings[CMSSettings.SettingsType.Debug].ToUpper() == "TRUE")
                StormSystem.LogMessage(LogType.Info, "Rebuild XML pro " + action, string.Format("Client Url: {0} ({1})", context.Request.UserHostName, context.Request.UserHostAddress));

            if (File.Exists(fullTemplatePath))
                feedtemplate = File.ReadAllText(fullTemplatePath);
            else
            {
                // When ~/content/cz/DefaultTemplates/{action}.html does not exist, the embedded
                // default feed template is used for every action.
                feedtemplate = StormCMSSystem.GetResource(typeof(CMSResources).UnderlyingSystemType, "StormCMS.DefaultTemplates.Zbozi_CZ.html");
            }

            // File.Create replaces any existing file. The feed is written to disk first and served
            // from there, so later requests within the day reuse it.
            Stream stream = File.Create(path);

            // For ZIP output, stream is swapped for a ZipOutputStream with one entry, xmlfeed.xml.
            // The writer below then writes into that entry, and disposing the writer closes the
            // stream it wraps.
            if (zipped) //open zip stream
            {
                ZipOutputStream zipFile = new ZipOutputStream(stream); ;
                zipFile.PutNextEntry("xmlfeed.xml");
                stream = zipFile;
            }

            string text = "";
            using (StreamWriter sw = new StreamWriter(stream))
            {
                if (fullTemplate)
                {
                    // With fullTemplate, FormatTemplate renders the whole template once, with no
                    // object and an empty value dictionary. The template itself supplies all
                    // content.
                    text = StormCMSSystem.FormatTemplate(null, feedtemplate, new Dictionary<string, object>());
                    sw.Write(text);
                }
                else
                {
                    // Only products with WM05_Visibility=1 are listed. A non-empty categoryId
                    // limits them to that WM05_WM04_id.
                    ISelect sel = EvnoTia.StormSystem.Binder["WM05_Catalog"].Where("WM05_Visibility=1");
                    if (context.Request["categoryId"] != null && context.Request["categoryId"] != "")
                        sel = sel.Where("WM05_WM04_id={0}", context.Request["categoryId"]);

                    sw.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Environment.NewLine);
                    sw.Write("<shop>" + Environment.NewLine);
                    // If the text "#!NVELOCITY" appears anywhere in the template, in any letter
                    // case, each product is rendered with FormatNVTemplate as "obj". Otherwise
                    // product.ToString(feedtemplate) fills the template's field placeholders.
                    bool nvelocity = feedtemplate.ToUpper().Contains("#!NVELOCITY");
                    foreach (DObject product in sel.Objects)
                    {
                        try
                        {
                            if (checkZboziProduct(product))
                            {
                                // Name, Description and Text are cleaned of HTML before rendering.
                                // Description and Text are also HTML-decoded, trimmed and cut to
                                // 255 characters before HtmlW3C runs. Example: a 300-character
                                // description keeps its first 255 characters.
                                product["Name"].Value = StormCMSSystem.HtmlW3C(StormCMSSystem.RemoveHtml(product["Name"].AsStringN));
                                text = context.Server.HtmlDecode(StormCMSSystem.RemoveHtml(product["Description"].AsStringN)).Trim();
                                if (text.Length > 255)
                                    text = text.Substring(0, 255);
                                text = StormCMSSystem.HtmlW3C(text);
                                product["Description"].Value = text;

                                text = context.Server.HtmlDecode(StormCMSSystem.RemoveHtml(product["Text"].AsStringN)).Trim();
                                if (text.Length > 255)
                                    text = text.Substring(0, 255);
                                text = StormCMSSystem.HtmlW3C(text);
                                product["Text"].Value = text;

                                if (nvelocity)
                                    sw.Write(StormCMSSystem.FormatNVTemplate(feedtemplate, new Dictionary<string, object>() { { "obj", product } }));
                                else
                                    sw.Write(product.ToString(feedtemplate) + Environment.NewLine);
                                // Cancel is called after rendering. The field values above were
                                // changed only to feed the template.
                                product.Cancel();
                            }
                        }
                        catch (Exception ex) { StormCMSSystem.LogException(new Exception("Chyba XML feedu pro: " + product["Name"].AsStringN, ex)); }
                    }
                    sw.Write("</shop>" + Environment.NewLine);
                }
            }

            // Streams the file just written, so a fresh build and a cached one reach the client
            // the same way.
            context.Response.WriteFile(path);
            context.Response.End();

            if (StormCMSSystem.Settings[CMSSettings.SettingsType.Debug].ToUpper() == "TRUE")
            {
                string referrerInfo = "";
                if (context.Request.UrlReferrer != null)
                    referrerInfo = "Referer Url: " + context.Request.UrlReferrer.ToString();
                StormSystem.LogMessage(LogType.Info, "Generováno XML pro " + action, referrerInfo);
            }
       }
        /// <summary>
        /// Central dispatcher. It returns false when there is no cm_action or the action is
        /// unknown. Otherwise it returns the prefixed handler's result, or true after setting
        /// no-cache headers. Actions that end or redirect the response stop before the headers are
        /// set.
        /// </summary>
        public static bool ProcessRequestStatic(HttpContext context)
        {
            string errorPage = "";
            string errorHtml = "";
            string fullUrl = "";
            bool nostore = true;
            URL url = null;

            if (!string.IsNullOrEmpty((string)context.Items["UrlRewriterRewritedPathInfo"]))
            {//systém jinak vrací původní cestu místo přepsané
                fullUrl = StormCMSSystem.GetFullUrl((string)context.Items["UrlRewriterRewritedPathInfo"]);
            }
            else fullUrl = context.Request.Url.ToString();

            url = new URL(fullUrl);
            fullUrl = "";

            // cm_action is read from the rebuilt URL, which is the rewritten one when a URL
            // rewriter has stored it. Most actions still read their other parameters from
            // context.Request.
            string cmAction = url.Query["cm_action"];

            if (cmAction != null)
            {
                // Prefixes are matched without regard to case, and these requests return directly.
                // The no-cache headers at the end are therefore not applied to them.
                if (cmAction.ToLower().StartsWith("ajax_"))
                {
                    return AjaxHandler.ProcessRequestStatic(cmAction, context);
                }
                else if (cmAction.ToLower().StartsWith("res_"))
                {
                    return ResorcesHandler.ProcessRequestStatic(cmAction, context);
                }
                else switch (cmAction.ToLower())
                {
                    case "banner": bannerRedirect(context); break;
                    case "cloud": cloudRedirect(context); break;

                    case "getgalleryimages": getGalleryImages(context); break;
                    case "precacheimages":
                        {
                            try
                            {
                                // root, width and height are required, and dir is optional.
                                // Example:
                                // ?cm_action=precacheimages&root=~/files&width=200&height=150.
                                if (url.Query["root"] == null || url.Query["width"] == null || url.Query["height"] == null)
                                {
                                    context.Response.Write("Použití: ?root=(cesta)&dir=(adresář)&width=(šířka náhledu)&height=(výška náhledu)");
                                }
                                else
                                {
                                    string root = url.Query["root"];
                                    string dir = "";
                                    if (url.Query["dir"] != null) dir = url.Query["dir"];

                                    // The root is checked as a physical folder, then as a mapped
                                    // virtual path. The unmapped value is still passed on, because
                                    // preCacheImages repeats this resolution and also builds image
                                    // URLs from it.
                                    if (!Directory.Exists(root))
                                        root = context.Server.MapPath(root);
                                    if (Directory.Exists(root))
                                    {
                                        preCacheImages(dir, url.Query["root"], Convert.ToInt32(url.Query["width"]), Convert.ToInt32(url.Query["height"]), context);
                                    }
                                    else context.Response.Write("Adresář '" + root + "' neexituje.");
                                }
                            }
                            catch (Exception exc)
                            {
                                // Any failure, such as a non-numeric width, is written into the
                                // response with its stack trace. The response then still ends with
                                // status 200.
                                context.Response.Write("Chyba: " + exc.Message + "<br/><br/>" + exc.StackTrace);
                            }
                            context.Response.StatusCode = 200;
                            context.Response.End();
                            break;
                        }
                    // Serves a resized image. Width and height default to the upload maximums and
                    // are overridden by imageWidth and imageHeight.
                    case "getimage":
                        {
                            string filename = url.Query["imageUrl"];
                            int w = StormCMSSystem.Settings.AsInt32(CMSSettings.SettingsType.MaxUploadImageWidth);
                            if (url.Query["imageWidth"] != null)
                                w = Convert.ToInt32(url.Query["imageWidth"]);
                            int h = StormCMSSystem.Settings.AsInt32(CMSSettings.SettingsType.MaxUploadImageHeight);
                            if (url.Query["imageHeight"] != null)
                                h = Convert.ToInt32(url.Query["imageHeight"]);

                            filename = StormCMSSystem.GetCachedImageURL(filename, w, h);
                            // GetCachedImageURL may return a physical path or a virtual one. If no
                            // file exists at the returned value, it is mapped through the server
                            // and tested again.
                            if (!File.Exists(filename))
                                filename = context.Server.MapPath(filename);

                            if (File.Exists(filename))
                            {
                                context.Response.Clear();
                                // The content type is always image/jpeg, whatever the file's
                                // format. The response may be cached publicly for a month, and its
                                // Last-Modified value comes from the file itself.
                                context.Response.ContentType = "image/jpeg";
                                context.Response.Cache.SetExpires(DateTime.Now.AddMonths(1));
                                context.Response.Cache.SetCacheability(HttpCacheability.Public);

                                context.Response.Cache.SetValidUntilExpires(false);
                                context.Response.Cache.SetLastModifiedFromFileDependencies();
                                context.Response.AddFileDependencies( new string[] { filename });

                                context.Response.WriteFile(filename);
                                context.Response.End();
                            }
                            else
                            {
                                // A missing image ends with status 404 and an empty body.
                                context.Response.StatusCode = 404;
                                context.Response.End();
                            };
                            break;
                        }
                    // Creates one new object of ObjectName for each posted file with content,
                    // stores the upload result in ObjectPropertyUrl and saves it. The name prefix
                    // is the object name after its first five characters: "WM03_Gallery" gives
                    // "Gallery_". uploadimage also resizes to the configured or requested maximum
                    // width and height.
                    case "upload":
                    case "uploadimage":
                        {
                            string objName = context.Request["ObjectName"];
                            string objPropUrl = context.Request["ObjectPropertyUrl"];
                            string objPropOrig = "";
                            string objNewValues = "";

                            if (context.Request["ObjectPropertyOrig"] != null)
                                objPropOrig = context.Request["ObjectPropertyOrig"];
                            if (context.Request["ObjectNewValues"] != null)
                                objNewValues = context.Request["ObjectNewValues"];

                            if (objName == null || objPropUrl == null)
                                StormCMSSystem.ThrowException("Chyba CMSSystem.aspx (cm_action=upload) - není definován 'ObjectName' nebo 'ObjectPropertyUrl'", null);

                            for (int i = 0; i < context.Request.Files.Count; i++)
                            {
                                HttpPostedFile pfile = context.Request.Files[i];
                                if (pfile.ContentLength > 0)
                                {
                                    DObject dobj = StormSystem.Binder.NewObject(objName);
                                    if (cmAction.ToLower().Equals("uploadimage"))
                                    {
                                        int imgMaxWidth = StormCMSSystem.Settings.AsInt32(CMSSettings.SettingsType.MaxUploadImageWidth);
                                        int imgMaxHeight = StormCMSSystem.Settings.AsInt32(CMSSettings.SettingsType.MaxUploadImageHeight);
                                        if (context.Request["ImageMaxWidth"] != null)
                                            imgMaxWidth = Convert.ToInt32(context.Request["ImageMaxWidth"]);
                                        if (context.Request["ImageMaxHeight"] != null)
                                            imgMaxHeight = Convert.ToInt32(context.Request["ImageMaxHeight"]);

                                        dobj[objPropUrl].Value = StormCMSSystem.UploadImage(pfile, dobj.Name.Substring(5) + "_", imgMaxWidth, imgMaxHeight);
                                    }
                                    else dobj[objPropUrl].Value = StormCMSSystem.UploadFile(pfile, dobj.Name.Substring(5) + "_");
                                    if (objPropOrig != "")
                                    {
                                        // ObjectPropertyOrig, when given, receives the uploaded
                                        // file's original name without extension. Example:
                                        // "Holiday 1.JPG" is stored as "Holiday 1".
                                        dobj[objPropOrig].Value = Path.GetFileNameWithoutExtension(pfile.FileName);
                                    }
                                    if (objNewValues != "")
                                    {
                                        // ObjectNewValues is handed to InitValues as given, so
                                        // extra field values can be set on each new object before
                                        // it is saved.
                                        dobj.InitValues(objNewValues);
                                    }
                                    dobj.Save();
                                }
                            }
                        } break;
                    case "blueimpupload":
                        {
                            new BlueImpUploader().ProcessRequest(context);
                        }; break;
                    case "getbarcode":
                        // Barcode requests always end with status 404.
                        context.Response.StatusCode = 404;
                        context.Response.End();
                        break;
                    case "getcheckscript":
                        // Returns an empty checkScript function. The checkcertificate page loads
                        // this script from the ForceHttps address; it runs only if the browser can
                        // load that address.
                        context.Response.Clear();
                        context.Response.ContentType = "text/javascript";
                        context.Response.StatusCode = 200;
                        context.Response.Write("function checkScript() \n{\n\n}\n");
                        context.Response.End();
                        break;
                    case "checkcertificate":
                        string forceHttps = System.Web.Configuration.WebConfigurationManager.AppSettings["ForceHttps"];
                        if (!forceHttps.EndsWith("/")) forceHttps += "/";

                        context.Response.Clear();
                        context.Response.ContentType = "text/html";
                        context.Response.StatusCode = 200;
                        context.Response.Write("<HTML xmlns=\"http://www.w3.org/1999/xhtml\">\n<HEAD><meta content=\"text/html; charset=utf-8\" http-equiv=\"Content-Type\"/></HEAD>\n<SCRIPT LANGUAGE=\"Javascript\" SRC=\"" + forceHttps + "CMSSystem.aspx?cm_action=getCheckScript\"></SCRIPT>\n");
                        // If the script loaded, checkScript exists and the browser moves on to the
                        // HTTPS address. If it did not load, the call throws, and the catch shows
                        // an alert and goes to this URL with cm_action replaced by
                        // importcertificate.
                        context.Response.Write("<SCRIPT LANGUAGE=\"Javascript\" >\n\tfunction bodyLoad()\n\t{\n\t\ttry\n\t\t{\n\t\t\tcheckScript();\n\t\t\tdocument.location=\""+forceHttps+"\"\n\t\t}\n\t\tcatch (err)\n\t\t{" +
                                                "\n\t\t\talert(\"Chybný certifikát. Nyní Vás přesměrujeme na import platného certifikátu.\"); " +
                                                "\n\t\t\tdocument.location=\"" + URL.ChangeQuery(context.Request.Url.ToString(), "cm_action=importcertificate") + "\";" +
                                                "\t\t}\n\t\t\n\t}\n</SCRIPT>\n");

                        context.Response.Write("<BODY ONLOAD=\"bodyLoad();\"></BODY>\n</HTML>");
                        context.Response.End();
                        break;
                    case "importcertificate":
                        // Fills the {detail}, {title} and {text} placeholders of the embedded page
                        // template with instructions for installing the certificate linked at
                        // ssl/ca.crt.
                        errorPage = StormCMSSystem.GetResource(typeof(CMSResources).UnderlyingSystemType, "StormCMS.ErrorPage.inc");
                        errorPage = errorPage.Replace("{detail}", "Nenalezena platná cerifikační autorita");
                        errorPage = errorPage.Replace("{title}", "Errors Chyba certifikátu");

                        errorHtml = "<h1>Chyba certifikátu</h1>" +
                                    "\t<p>Ve Vašem systému nebyl nalezen bezbečnostní certifikát pro přístup k aplikaci<br>" +
                                    "Certifikát je možno získat a nainstalovat dle následujícího postupu.</p>" +
                                    "<p>Postup pro instalaci v prohlížeči Internet explorer:</p>" +
                                    "<ul>" +
                                    "\t<li>Klikněte na následující odkaz: <a href=\"ssl/ca.crt\">certifikát</a></li>" +
                                    "\t<li>Zvolte 'Otevřít soubor'</li>"+

                                    "\t<li>Klikněte na 'Instalovat certifikát'</li>" +
                                    "\t<li>V průvodci instalace zvolte úložiště 'Důvěryhodné kořenové certifikační úřady'</li>" +
                                    "</ul>" +
                                    "<p>Postup pro instalaci v prohlížeči Mozilla Firefox:</p>" +
                                    "<ul>" +
                                    "\t<li>Klikněte na následující odkaz: <a href=\"ssl/ca.crt\">certifikát</a></li>" +
                                    "\t<li>Zaškrtněte 'Uznat tuto CA pro identifikaci serverů'</li>" +

                                    "\t<li>Zvolte Ok</li>" +
                                    "</ul><p>Po instalaci pokračujte  <a href=" + new URL(context.Request.Url.ToString()).RootURL + ">zde</a></p>";

                        errorPage = errorPage.Replace("{text}", errorHtml);
                        context.Response.Clear();
                        context.Response.ContentType = "text/html; charset=utf-8;";
                        context.Response.StatusCode = 200;
                        context.Response.Write(errorPage);
                        context.Response.End();
                        break;
                    case "error":
                        // Finds the exception to show, in this order: the session's
                        // CMS_LastException, cleared after reading so it is shown only once; then
                        // Server.GetLastError; then the application-wide CMS_LastException, which
                        // stays in place. Any failure while reading them becomes the exception
                        // shown.
                        Exception ex = null;
                        try
                        {
                            if (context.Session != null && context.Session["CMS_LastException"] != null)
                            {
                                ex = (Exception)context.Session["CMS_LastException"];
                                context.Session["CMS_LastException"] = null;
                            }

                            if (ex == null)
                                ex = context.Server.GetLastError();

                            if (ex == null)
                            {
                                if (context.Application["CMS_LastException"] != null)
                                {
                                    ex = (Exception)context.Application["CMS_LastException"];
                                }
                            }
                        }
                        catch (Exception ex2) { ex = ex2; }

                        string sc = "";
                        // statusCode comes from the query. It stays empty when absent, and
                        // ShowError then uses 500.
                        if(!string.IsNullOrEmpty(url.Query["statusCode"]))
                        {
                            sc = url.Query["statusCode"];
                        }

                        ShowError(context, ex, sc);
                        break;
                    case "debuginfo":
                    case "cm_debuginfo":
                    case "debug":
                        debugInfo(context);
                        break;
                    case "setdebug":
                        {
                            // Only the exact value "true" turns debug mode on. Any other value, or
                            // none, turns it off. The response then returns to the referring page.
                            if (context.Request["value"] == "true")
                                StormCMSSystem.Debug = true;
                            else StormCMSSystem.Debug = false;

                            context.Response.Redirect(context.Request.UrlReferrer.ToString(), true);
                        }
                        break;
                    case "reload":
                    case "cm_reload":
                        {
                            // The session is abandoned before StormCMSSystem.Reload runs, and the
                            // browser is sent to Default.aspx.
                            if (context.Session != null)
                                context.Session.Abandon();

                            StormCMSSystem.Reload();
                            context.Response.Redirect("Default.aspx", true);
                        }
                        break;
                    case "zbozi_cz":
                    case "heureka_cz":
                        // Both shop-feed actions use their lowercased action name as the template
                        // and cache file name, and render product by product.
                        xmlFeed(context, cmAction.ToLower(), false);
                        break;
                    case "xmlfeed":
                        if (string.IsNullOrEmpty(url.Query["template"])) throw new Exception(string.Format("Parametr 'template' musí být definován pro akci: {0}", cmAction.ToLower()));
                        // template is required. Path.GetFileName keeps only its last segment, so
                        // "../x/feed" becomes "feed", which then names both the template and the
                        // cache file.
                        cmAction = Path.GetFileName(url.Query["template"]);
                        xmlFeed(context, cmAction, true);
                        break;
                    case "getfile":
                        {
                            getFile(context);

                        } break;
                    case "proxy":
                        {
                            proxyUrl(context);
                        }
                        break;
                    case "redirect":
                        {
                            Uri target;
                            if (!string.IsNullOrEmpty(context.Request["url"]) && Uri.TryCreate(context.Request.Url, context.Request["url"], out target) && string.Equals(target.Host, context.Request.Url.Host, StringComparison.OrdinalIgnoreCase))
                                context.Response.Redirect(context.Request["url"], true);
                        }
                        break;
                    case "objectcopy":
                        {
                            objectCopy(context);
                        } break;
                    case "webservice":
                        {
                            getWebService(context);
                        } break;
                    case "confirmregistration":
                        {
                            confirmRegistration(context);
                        }
                        break;
                    case "callmodule":
                        {
                            // Requires a URL that passes the mac check and a func name. params is
                            // split on ';' with empty parts removed, so "a;;b" gives ["a","b"].
                            // These are passed to InvokeObject on StormCMSSystem.LastModule.
                            if (!StormCMSSystem.CheckSecureRequest(context.Request.Url.ToString()))
                                throw new Exception("Invalid request.");

                            if (string.IsNullOrEmpty(context.Request["func"]))
                                throw new Exception("Parameter 'func' not defined.");

                            string f = context.Request["func"];
                            string p = context.Request["params"];
                            if (p == null) p = "";

                            object o = ObjectHelper.InvokeObject(StormCMSSystem.LastModule, f, p.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));

                            // A non-null result is written with its ToString under a JSON content
                            // type, and the response ends. A null result falls through to the
                            // no-cache headers and returns true with no body.
                            if (o != null)
                            {
                                context.Response.Clear();
                                context.Response.ContentType = "application/json; charset=utf-8;";
                                context.Response.StatusCode = 200;
                                context.Response.Write(o.ToString());
                                context.Response.End();
                                return true;
                            }

                        }
                        break;
                    case "logout":
                        {
                            StormCMSSystem.Logout();
                            // After logging out, the browser returns to the referrer. When the
                            // referrer is this same URL, or there is none, no redirect is sent, so
                            // the request cannot loop onto itself.
                            if (context.Request.UrlReferrer != null && context.Request.UrlReferrer.ToString() != context.Request.Url.ToString())
                                context.Response.Redirect(context.Request.UrlReferrer.ToString());
                        } break;
                    case "cache":
                        {
                            context.Response.Write("Cache manager is not suported.");
                        } break;
                    default:
                        {
                            // An unknown action writes a message naming the value and ends the
                            // response. It returns false, marking the request as not handled.
                            context.Response.Clear();
                            context.Response.ContentType = "text/html; charset=utf-8;";
                            context.Response.StatusCode = 200;
                            context.Response.Write("Neplatný typ akce: '" + url.Query["cm_action"] + "'");
                            context.Response.End();
                            return false;
                        }
                }

            }
            else return false;
            if (nostore)
            {
                // Actions that fall through to here are marked no-cache and no-store, so browsers
                // and proxies do not keep their responses.
                context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                context.Response.Cache.SetNoStore();
            }
            return true;
        }

        /// <summary>
        /// Renders an error page. With an empty status code it uses 500. In debug mode the detail
        /// holds the message and stack trace of the exception and each inner exception. It first
        /// transfers to /AdminTemplates/ErrorPage_{code}.aspx or ErrorPage.aspx when one exists.
        /// Otherwise it fills an HTML template, taken from the first that exists of the
        /// code-specific and generic AdminTemplates files, /admin/ErrorPage.html and the embedded
        /// resource, and writes it with the status code.
        /// </summary>
        public static void ShowError(HttpContext context, Exception ex, string statusCode)
        {
            string title = "";
            string errorPagePath = "";
            string detail = "";
            string errorPage = "";
            string errorHtml = "";
            string filePath = "";

            if (string.IsNullOrEmpty(statusCode))
                statusCode = "500";

            if (ex != null && StormCMSSystem.Debug)
            {
                detail = "Exception: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace;

                Exception inner = ex;
                while (inner.InnerException != null)
                {
                    inner = inner.InnerException;
                    detail += Environment.NewLine + "Inner exception: " + inner.Message + Environment.NewLine + "StackTrace: " + inner.StackTrace;
                }
            }

            title = "Chyba stránky";
            // For 404 the detail is replaced by the URL that was not found. When the request is
            // the error action itself, with statuscode=404, the referrer is used instead, because
            // it holds the page that was originally requested.
            if (statusCode == "404")
            {
                title += " - Požadovaná stránka nebyla nalezena.";

                detail = context.Request.Url.ToString();
                if (detail.ToLower().EndsWith("cmssystem.aspx?cm_action=error&statuscode=404") && context.Request.UrlReferrer != null)
                    detail = context.Request.UrlReferrer.ToString();

                detail = string.Format("Vámi požadovaná stránka '{0}' nebyla nalezena", detail);
            }

            errorPagePath = String.Format("/AdminTemplates/ErrorPage_{0}.aspx", statusCode);
            filePath = context.Server.MapPath(errorPagePath);
            if (File.Exists(filePath))
            {
                // Server.Transfer with preserveForm true passes the request's form and query
                // values on to the error page.
                context.Server.Transfer(errorPagePath, true);
                return;
            }

            errorPagePath = "/AdminTemplates/ErrorPage.aspx";
            filePath = context.Server.MapPath(errorPagePath);
            if (File.Exists(filePath))
            {
                context.Server.Transfer(errorPagePath, true);
                return;
            }


            // The detail is prefixed with the current URL and the referrer, in that order,
            // followed by the earlier detail text.
            detail = string.Format("Url: {1} \n Příchozí URL: {0} \n\n {2}", context.Request.UrlReferrer, context.Request.Url.ToString(), detail);
            try
            {
                errorPage = "";

                filePath = context.Server.MapPath(string.Format("/AdminTemplates/ErrorPage_{0}.html", statusCode));
                if (File.Exists(filePath))
                    errorPage = File.ReadAllText(filePath);

                filePath = context.Server.MapPath("/AdminTemplates/ErrorPage.html");
                if (string.IsNullOrEmpty(errorPage) && File.Exists(filePath))
                    errorPage = File.ReadAllText(filePath);

                filePath = context.Server.MapPath("/admin/ErrorPage.html");
                if (string.IsNullOrEmpty(errorPage) && File.Exists(filePath))
                    errorPage = File.ReadAllText(filePath);

                if (string.IsNullOrEmpty(errorPage))
                    errorPage = StormCMSSystem.GetResource(typeof(CMSResources).UnderlyingSystemType, "StormCMS.ErrorPage.inc");

                errorPage = errorPage.Replace("{detail}", detail);
                errorPage = errorPage.Replace("{title}", title);

                errorHtml = "<h1>Chyba stránky</h1>" +
                            "\t<p>Na Vámi požadované stránce došlo k chybě.<br>Je možné, že stránka není dočasně dostupná. Je rovněž možné, že jste udělali chybu v URL adrese.</p>" +
                            "<p>Pro nalezení hledaných informací zkuste jednu z následujících možností:</p>" +
                            "<ul>" +
                            "\t<li>zkontrolujte správnost <em>URL</em></li>" +
                            "\t<li>přejděte na <a href=" + new URL(context.Request.Url.ToString()).RootURL + ">úvodní stránku</a> a pokuste se pokračovat odtud</li>" +
                            "</ul>";

                errorPage = errorPage.Replace("{text}", errorHtml);
                // TrySkipIisCustomErrors keeps IIS from replacing this page with its own error
                // page for the same status code. Convert.ToInt32 requires statusCode to be
                // numeric.
                context.Response.TrySkipIisCustomErrors = true;
                context.Response.Clear();
                context.Response.ContentType = "text/html; charset=utf-8;";
                context.Response.StatusCode = Convert.ToInt32(statusCode);
                context.Response.Write(errorPage);
                context.Response.End();
            }
            catch { }


        }


        /// <summary>
        /// Attached to the application's Error event by Init. It has no body, so application errors
        /// are not changed here.
        /// </summary>
        void app_Error(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Module setup only subscribes app_Error; it does not register any request handling.
        /// </summary>
        public void Init(HttpApplication app)
        {
            app.Error += new EventHandler(app_Error);
        }

        /// <summary>
        /// The class holds no resources, so Dispose has nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
