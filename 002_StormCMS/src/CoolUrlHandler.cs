/*
 * Serves each request either by streaming a file that exists at the requested path, or by matching
 * the URL path against rules loaded from ~/niceurl.xml and then redirecting, transferring, handing
 * over to CMSHandler, or compiling and running the target page, with a 404 error page when nothing
 * matches. mapNiceUrl tries the rules in index order and encodes the chosen action as a prefix on
 * the returned virtual path ('%' redirect, '#' transfer, '$' CMSHandler, none for a page), which
 * ProcessRequest decodes. The rules live in a static list that importRules replaces as a whole
 * whenever the file's write time is newer than lastImport. Each CoolRule carries the state of its
 * last match (Match, loaded object, group values), so it is locked while matched and read, then
 * cleaned. Values from before and after the rewrite are kept in HttpContext.Items under the public
 * key constants for the static helpers, and the page's PreRenderComplete puts the original path
 * info and query back.
 */
using DynamicObjects;
using EvnoTia;
#region Using

using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Linq.Expressions;
#endregion

namespace StormCMS
{
    /// <summary>
    /// Pro interní stormovací hrátky :)
    /// </summary>
    public class CoolUrlHandler : System.Web.IHttpHandler, System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// Název klíče v Items, pod kterým se uloží cesta před rewrite
        /// </summary>
        public const string ORIGINAL_PATHINFO = "UrlRewriterOriginalPathInfo";
        /// <summary>
        /// Název klíče v Items, pod kterým se uloží url před rewrite
        /// </summary>
        public const string ORIGINAL_URL = "UrlRewriterOriginalUrl";
        /// <summary>
        /// Název klíče v Items, pod kterým se uloží querystring před rewrite
        /// </summary>
        public const string ORIGINAL_QUERIES = "UrlRewriterOriginalQueries";

        /// <summary>
        /// Název klíče v Items, pod kterým se uloží rewrite pravidlo
        /// </summary>
        public const string REWRITED_RULE = "UrlRewriterRule";

        /// <summary>
        /// Název klíče v Items, pod kterým se uloží cesta v rewrite formatu (nice url)
        /// </summary>
        public const string REWRITED_PATHINFO = "UrlRewriterRewritedPathInfo";

        /// <summary>
        /// Název klíče v Items, pod kterým se uloží fyzická cesta v rewrite formatu
        /// </summary>
        public const string REWRITED_PHYSICAL_PATH = "UrlRewriterPhysicalPathInfo";

        /// <summary>
        /// handler, bud cms handler nebo stranka
        /// </summary>
        protected internal System.Web.IHttpHandler handler;

        /// <summary>
        /// Pravidla pro přepis URL
        /// </summary>
        private static List<CoolRule> urlRules = new List<CoolRule>();

        /// <summary>
        /// Čas posledního importu pravidel
        /// </summary>
        private static DateTime lastImport = DateTime.MinValue;

        #region IHttpHandler Members

        /// <summary>
        /// Returns false, so ASP.NET does not reuse an instance; the handler field holds state of
        /// the request in progress.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        /// <summary>
        /// Writes the message, prefixed with "Rewrite debug: ", through StormCMSSystem.LogToSession
        /// only when StormCMSSystem.Debug is set; otherwise the call does nothing.
        /// </summary>
        private void log(string msg, HttpContext context)
        {
            if (StormCMSSystem.Debug)
            {
                StormCMSSystem.LogToSession(string.Format("Rewrite debug: {0}", msg));
            }
        }

        /// <summary>
        /// Returns the rule that mapNiceUrl stored for this request, or null when no rule matched;
        /// the object is the instance from the shared static rule list, not a copy, so its Match
        /// and Obj reflect its latest use.
        /// </summary>
        public static CoolRule GetRewritedRule(HttpContext context)
        {
            return (CoolRule)context.Items[REWRITED_RULE];
        }

        /// <summary>
        /// ProcessRequest stores Request.Url here, a full absolute URI; when nothing is stored the
        /// fallback RawUrl gives only the path and query as the client sent them, so the two
        /// results differ in form.
        /// </summary>
        public static string GetOriginalUrl(HttpContext context)
        {
            if (context.Items[ORIGINAL_URL] != null)
            {
                return context.Items[ORIGINAL_URL].ToString();
            }
            else
            {
                return context.Request.RawUrl;
            }
        }

        /// <summary>
        /// Looks up one parameter in the query that the matched rule produced, stored by
        /// ProcessRequest before the original request parameters were merged in. Keys compare
        /// case-insensitively and the value is returned as it appears in the string, without URL
        /// decoding. Example: stored "/page.aspx?id=42&amp;Lang=cs", name "lang" gives "cs".
        /// Returns null when there is no '?' or no such key; throws when nothing is stored under
        /// REWRITED_PATHINFO for this request.
        /// </summary>
        public static string GetRewritedItem(HttpContext context, string name)
        {
            var s = context.Items[REWRITED_PATHINFO].ToString();

            if (s.Contains("?"))
            {
                s = s.Substring(s.IndexOf("?") + 1);

                // Empty pieces, as in "a=1&&b=2", are dropped; for "k=a=b" only "a", the text
                // between the first and second '=', is returned.
                foreach (var item in s.Split("&".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                {
                    if (item.Contains("=") && item.Split(new char[] { '=' })[0].ToLower() == name.ToLower())
                    {
                        return item.Split(new char[] { '=' })[1];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Zpracování požadavku
        /// </summary>
        /// <param name="context"></param>
        public void ProcessRequest(HttpContext context)
        {
            // Chooses how to serve the request: stream an existing file, or map the URL through
            // the rules and redirect, transfer, run CMSHandler or run the compiled target page,
            // with a 404 error page as fallback. The handler field is cleared first so the choice
            // below starts from null.
            handler = null;

            string p = context.Request.AppRelativeCurrentExecutionFilePath; // Expects formatted path - IE ~/Default.aspx?Param=5

            String physicalPath = "", strQueryString = "";
            //Pokud fyzicky exituje soubor, nedelam nic, necham to jit normalne
            if (System.IO.File.Exists(context.Server.MapPath(p)))
            {
                // A file found at the requested path is sent raw with WriteFile, bypassing every
                // rule and page compilation, and Response.End stops further processing.
                string fileName = context.Server.MapPath(p);

                if (!System.IO.File.Exists(fileName))
                {
                    //nemuzu spoléhat na fyzickej soubor, protože by mohlo dojít k tomu ze existuje fyzicky soubor, ale je to obal součásti a je vede v externím zdroji
                    System.Web.Hosting.VirtualFile file = System.Web.Hosting.HostingEnvironment.VirtualPathProvider.GetFile(p);

                    if (file is CMSVirtualFile)
                    {
                        fileName = ((CMSVirtualFile)file).FileName;
                    }
                }

                context.Response.WriteFile(fileName);
                context.Response.End();
                return;
            }

            //ulozeni puvodnich hodnot do context
            context.Items[ORIGINAL_PATHINFO] = context.Request.PathInfo;
            // These saved values let page_PreRenderComplete restore the query later and let
            // GetOriginalUrl return the URL as requested.
            context.Items[ORIGINAL_QUERIES] = context.Request.QueryString.ToString();
            context.Items[ORIGINAL_URL] = context.Request.Url;

            //mapování URL
            mapNiceUrl(context, out p, out physicalPath, out strQueryString);

            // Only the language fallback in mapNiceUrl sets a separate physical path, so otherwise
            // the virtual path serves as both; if both are empty no rule matched and the else
            // branch answers 404.
            if (String.IsNullOrEmpty(physicalPath))
            {
                physicalPath = p;
            }

            if (physicalPath.Length > 0)
            {
                //upravim querystring
                if (physicalPath.Contains("?"))
                {
                    // Only the file part is kept for the physical path; its query is already in
                    // strQueryString, split off at the end of mapNiceUrl.
                    physicalPath = physicalPath.Substring(0, physicalPath.IndexOf("?"));
                }

                // The first character carries the action chosen in mapNiceUrl. Example: a
                // Redirect302 rule with target "/new.aspx?x=1" yields p "%/new.aspx" and query
                // "x=1", so the client is redirected to "/new.aspx?x=1" and, with true, the
                // response ends.
                if (physicalPath.StartsWith("%"))
                {
                    //poslat redirect
                    context.Response.Redirect(physicalPath.Substring(1) + (String.IsNullOrEmpty(strQueryString) ? "" : "?" + strQueryString), true);
                    return;
                }
                else if (physicalPath.StartsWith("#"))
                {
                    // '#' comes from Transfer and Transfer404 rules: the target runs on the server
                    // in place of this request, and for Transfer404 the 404 status was set before.
                    context.Server.Transfer(physicalPath.Substring(1) + (String.IsNullOrEmpty(strQueryString) ? "" : "?" + strQueryString));
                    return;
                }
                else
                {
                    // '$' marks a CMSHandler rule: the marker is removed from both paths, and a
                    // set handler makes the code below skip page compilation.
                    if (physicalPath.StartsWith("$"))
                    {
                        //cms handler
                        p = p.Substring(1);
                        physicalPath = physicalPath.Substring(1);
                        handler = new CMSHandler();
                    }

                    //!!!! rewrite musi proběhnout před použitem Page (protože jinak ziskam chybu ze stranka obsahuje relativní cestu v url) !!!!
                    context.Items[REWRITED_PATHINFO] = p + "?" + strQueryString;
                    // Both stored values get the rule's query even when it is empty, so they
                    // always contain a '?' for GetRewritedItem to search after; original request
                    // parameters are not yet included at this point.
                    context.Items[REWRITED_PHYSICAL_PATH] = physicalPath + "?" + strQueryString;

                    //pridani puvodnich querystringu
                    foreach (string key in context.Request.QueryString.Keys)
                    {
                        // Original request parameters are appended only when their key is not
                        // already in the rule's query, compared case-insensitively. Example: rule
                        // query "id=5" and request "?ID=7&page=2" give "id=5&page=2", so rule
                        // values win. Key and value are URL-encoded; a null key, from a bare value
                        // in the query, is skipped.
                        if (strQueryString != null && key != null && ("&" + strQueryString.ToLower()).IndexOf("&" + key.ToLower() + "=") < 0)
                        {
                            strQueryString += string.Format("{0}{1}={2}", strQueryString.Length > 0 ? "&" : "", HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(context.Request.QueryString[key]));
                        }
                    }

                    // With RewriteTest=true in the request, the mapping is written as HTML-encoded
                    // text ahead of the normal output; processing then continues.
                    if (context.Request["RewriteTest"] == "true")
                    {
                        context.Response.Write("<b>Rewrite test:</b> <br /><br />");
                        context.Response.Write("PathInfo: " + HttpUtility.HtmlEncode(context.Request.PathInfo) + "<br />");
                        context.Response.Write("Url: " + HttpUtility.HtmlEncode(context.Request.Url.ToString()) + "<br />");
                        context.Response.Write("Rewrite to: " + HttpUtility.HtmlEncode(p) + ", phyzicaly:" + HttpUtility.HtmlEncode(physicalPath) + "<br />");
                    }

                    // The path stays the requested one; path info is emptied and the query
                    // replaced by the merged one, so Request.QueryString in the target sees the
                    // rule's parameters.
                    context.RewritePath(context.Request.Path, string.Empty, strQueryString);

                    // Ticks are taken only when DebugPerformance is on; the difference recorded at
                    // the end covers compiling and running the target.
                    long oRewriteTime = 0;
                    if (DebugPerformance.Enabled)
                    {
                        oRewriteTime = DateTime.Now.Ticks;
                    }


                    // StormCMSSystem.Binder is reloaded when null, before the target page or
                    // CMSHandler runs.
                    if (StormCMSSystem.Binder == null)
                    {
                        StormCMSSystem.Reload();
                    }
                    if (handler == null)
                    {
                        // The page is compiled from virtual path p but from the file of
                        // physicalPath; the two differ only when the language fallback chose the
                        // default-language file. PreRenderComplete is hooked so the original path
                        // info and query return before rendering.
                        string physPath = context.Server.MapPath(physicalPath);

                        var page = (Page)System.Web.UI.PageParser.GetCompiledPageInstance(p, physPath, context);
                        handler = page;

                        page.PreRenderComplete += new EventHandler(page_PreRenderComplete);
                        page.ProcessRequest(context);
                    }
                    else
                    {
                        handler.ProcessRequest(context);
                    }
                    // The handler is disposed when it supports it and the field cleared, so
                    // nothing from this request stays on the instance.
                    if (handler is IDisposable)
                    {
                        ((IDisposable)handler).Dispose();
                    }
                    handler = null;
                    if (DebugPerformance.Enabled)
                    {
                        DebugPerformance.AddPagePerformance(context, p, DateTime.Now.Ticks - oRewriteTime);
                    }
                }
            }
            else //404
            {
                // Reached when mapNiceUrl returned empty paths: no rule matched, or mapping threw
                // and was logged.
                log(string.Format("Url: '{0}' No rule match -> Response 404", context.Request.Url.AbsolutePath), context);
                CMSHandler.ShowError(context, null, "404");
            }
        }

        /// <summary>
        /// Raised for each matched rule before its redirect type is handled; a subscriber may set
        /// TargetFile on the arguments to replace the rule's target, while a null or empty value
        /// keeps the rule's own.
        /// </summary>
        public static event CoolUrlEventHandler OnProcessRule;

        /// <summary>
        /// Převod cesty pro dynamický načítací soubor
        /// </summary>
        /// <param name="context">kontext requestu</param>
        /// <param name="strVirtualPath">výstupní absolutní cesta k souboru (virtuální)</param>
        /// <param name="strPhyzicalPath">výstupní fyzická cesta k souboru</param>
        /// <param name="strQueryString">querystring pro rewrite</param>
        private void mapNiceUrl(HttpContext context, out string strVirtualPath, out string strPhyzicalPath, out string strQueryString)
        {
            // All outputs start empty, so any exit without a match leaves them empty and
            // ProcessRequest answers 404. Rules are reimported first when niceurl.xml is newer
            // than the last import; when the file does not exist the rules already in memory stay
            // in use.
            strVirtualPath = "";
            strPhyzicalPath = "";
            strQueryString = "";
            try
            {
                string niceUrl = context.Server.MapPath("~/niceurl.xml");
                if (System.IO.File.Exists(niceUrl) && System.IO.File.GetLastWriteTime(niceUrl) > lastImport)
                {
                    importRules(niceUrl);
                }

                bool CorrectRuleFound = false;

                List<CoolRule> rules = null;

                // Only the reference is read under the lock; importRules publishes a new list
                // instead of changing this one, so the loop iterates without holding the list
                // lock.
                lock (urlRules)
                {
                    rules = urlRules;
                }

                foreach (CoolRule r in rules)
                {
                    // Each CoolRule keeps the state of its last match, so this lock keeps another
                    // request from matching the same rule until TargetFile has been read and Clean
                    // has run.
                    lock (r)
                    {
                        try
                        {

                            // DoMatch tests the absolute path without the query string, and can
                            // still reject a matching URL when the linked object is missing,
                            // inactive or fails the rule's condition.
                            if (r.DoMatch(context.Request.Url.AbsolutePath))
                            {
                                //ulozim si rule do contextu
                                context.Items[REWRITED_RULE] = r;
                                // TargetFile is computed now, while match and obj still hold this
                                // request's values.
                                string targetFile = r.TargetFile;

                                if (OnProcessRule != null)
                                {
                                    var ev = new CoolUrlEventArgs(r);
                                    OnProcessRule(this, ev);
                                    if (!string.IsNullOrEmpty(ev.TargetFile))
                                    {
                                        targetFile = ev.TargetFile;
                                    }
                                }

                                switch (r.RedirectType)
                                {
                                    case RedirectType.Redirect301:
                                        // A 301 is answered here with the Location header and
                                        // Response.End; strVirtualPath still gets the '%' marker
                                        // as in the 302 case.
                                        context.Response.StatusCode = 301;
                                        context.Response.Status = "301 Moved Permanently";
                                        context.Response.AddHeader("Location", targetFile);
                                        context.Response.End();

                                        strVirtualPath = '%' + targetFile;
                                        log(string.Format("Url: '{0}' Match: '{1}' Rule index: {3} 301 redirect to '{2}'", context.Request.Url.AbsolutePath, r.Expression, targetFile, r.Index), context);
                                        CorrectRuleFound = true;
                                        break;

                                    case RedirectType.Redirect302:
                                        // Only the status is set here; ProcessRequest sends the
                                        // redirect for the '%' marker.
                                        context.Response.StatusCode = 302;
                                        strVirtualPath = '%' + targetFile;
                                        log(string.Format("Url: '{0}' Match: '{1}' Rule index: {3} 302 redirect to '{2}'", context.Request.Url.AbsolutePath, r.Expression, targetFile, r.Index), context);
                                        CorrectRuleFound = true;
                                        break;

                                    case RedirectType.Transfer404:
                                        // The status is set before ProcessRequest transfers to the
                                        // target.
                                        context.Response.StatusCode = 404;
                                        strVirtualPath = '#' + targetFile;
                                        log(string.Format("Url: '{0}' Match: '{1}' Rule index: {3} 404 redirect to '{2}'", context.Request.Url.AbsolutePath, r.Expression, targetFile, r.Index), context);
                                        CorrectRuleFound = true;
                                        break;

                                    case RedirectType.Transfer:
                                        strVirtualPath = '#' + targetFile;
                                        log(string.Format("Url: '{0}' Match: '{1}' Rule index: {3} transfer to '{2}'", context.Request.Url.AbsolutePath, r.Expression, targetFile, r.Index), context);
                                        CorrectRuleFound = true;
                                        break;

                                    case RedirectType.CMSHandler:
                                        strVirtualPath = '$' + targetFile;
                                        log(string.Format("Url: '{0}' Match: '{1}' Rule index: {3} CMSHandler to '{2}'", context.Request.Url.AbsolutePath, r.Expression, targetFile, r.Index), context);
                                        CorrectRuleFound = true;
                                        break;
                                    case RedirectType.ProcessPage:
                                        // A target containing http:, https: or mailto: anywhere
                                        // becomes a redirect to the text from that scheme on; the
                                        // method returns at once, so later rules are not tried and
                                        // the query split at the end is skipped.
                                        var Tf = targetFile;

                                        string[] protocols = { @"http:", @"https:", "mailto:" };
                                        foreach (var protocol in protocols)
                                        {
                                            if (Tf.Contains(protocol))
                                            {
                                                strVirtualPath = '%' + Tf.Substring(Tf.IndexOf(protocol));
                                                return;
                                            }
                                        }

                                        // The query is removed only to locate the file;
                                        // strVirtualPath below keeps it.
                                        if (Tf.Contains("?"))
                                        {
                                            Tf = Tf.Split(new char[] { '?' })[0];
                                        }

                                        string strPath = context.Server.MapPath(Tf);
                                        strVirtualPath = targetFile;

                                        // When the target file is missing and GetLanguage finds a
                                        // non-default language in the path, the rule is skipped
                                        // unless /content/{language}/ exists; if it does and the
                                        // same file exists under the default language, that file
                                        // becomes the physical path while the virtual path keeps
                                        // the requested language. Example: language "en", default
                                        // "cs": "/content/en/a.aspx" is served from
                                        // "/content/cs/a.aspx".
                                        string language = StormCMSSystem.GetLanguage(Tf).ToLower();
                                        if (!System.IO.File.Exists(strPath) && !String.IsNullOrEmpty(language) && language != StormCMSSystem.DefaultLanguage.ToLower())
                                        {
                                            //pokud soubor neexistuje a v ceste se vyskytuje jiny jazyk nez default, zkusim se podivat jestli vubec existuje adresar, ktery reprezentuje tento jazyk
                                            if (!System.IO.Directory.Exists(context.Server.MapPath(string.Format("/content/{0}/", language))))
                                            {
                                                // continue leaves the switch and moves to the next
                                                // rule with CorrectRuleFound still false.
                                                continue;
                                            }
                                            else
                                            {
                                                Tf = Tf.Replace(string.Format("/{0}/", language), string.Format("/{0}/", StormCMSSystem.DefaultLanguage.ToLower()));
                                                if (System.IO.File.Exists(context.Server.MapPath(Tf)))
                                                {
                                                    strPhyzicalPath = targetFile.Replace(string.Format("/{0}/", language), string.Format("/{0}/", StormCMSSystem.DefaultLanguage.ToLower()));
                                                    strPath = context.Server.MapPath(Tf);
                                                }
                                            }
                                        }
                                        //pokud je u rule requested že se target musí existovat
                                        if (r.TargetMustExist && !System.IO.File.Exists(strPath))
                                        {
                                            // strPath points to the default-language file when the
                                            // fallback found one, so a rule requiring its target
                                            // passes then; otherwise the next rule is tried, and
                                            // the strVirtualPath set above is cleared at the end
                                            // if none matches.
                                            log(string.Format("Url: '{0}' Match: '{1}' Rule index: {3} but target '{2}' not exist", context.Request.Url.AbsolutePath, r.Expression, targetFile, r.Index), context);
                                            continue;
                                        }

                                        log(string.Format("Url: '{0}' Match: '{1}' Rule index: {3} RewriteTo: '{2}'", context.Request.Url.AbsolutePath, r.Expression, strVirtualPath, r.Index), context);

                                        // Values from the rule groups are copied into
                                        // HttpContext.Items; Add throws on a key already present,
                                        // which the catch below turns into a mapping error and so
                                        // a 404.
                                        foreach (var item in r.ContextItems)
                                        {
                                            context.Items.Add(item.Key, item.Value);
                                        }
                                        CorrectRuleFound = true;
                                        break;

                                    default:
                                        break;
                                }
                            }
                            // Runs after each rule that reaches it, matched or not, so obj and
                            // contextItems are not kept; the stored Match is not cleared here.
                            r.Clean();
                            if (CorrectRuleFound)
                            {
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // The error is rethrown with the URL, rule and captured groups in its
                            // message; the outer catch logs it.
                            string message = string.Format("Chyba mapNiceUrl - Url: '{0}' Match: '{1}' Rule index: {2}", context.Request.Url.AbsolutePath, r.Expression, r.Index);

                            if (r.Match != null)
                            {
                                message += " March.Success: " + r.Match.Success.ToString();

                                if (r.Match.Success)
                                {
                                    message += " Groups: ";
                                    foreach (Group group in r.Match.Groups)
                                    {
                                        // Group.Index is the position of the capture in the URL,
                                        // not the group number.
                                        message = string.Format("{0} {1}={2},", message, group.Index, group.Value);
                                    }
                                }
                            }

                            throw new Exception(message, ex);
                        }
                    }
                }

                // Clears a path that a ProcessPage rule may have set before being skipped for a
                // missing target.
                if (!CorrectRuleFound) //no rule match
                {
                    log(string.Format("Url: '{0}' No rule match", context.Request.Url.AbsolutePath), context);
                    strVirtualPath = "";
                    strQueryString = "";
                }
                else
                {
                    //rozdělení relativní url a querystringu
                    if (strVirtualPath.Contains("?"))
                    {
                        // Only the text between the first and second '?' becomes the query.
                        // Example: "/page.aspx?id=42" gives path "/page.aspx" and query "id=42".
                        strQueryString = strVirtualPath.Split(new char[] { '?' })[1];
                        strVirtualPath = strVirtualPath.Split(new char[] { '?' })[0];
                    }
                }
            }
            catch (Exception ex)
            {
                // Resetting lastImport makes the next request reimport niceurl.xml, since any
                // write time is newer; the empty outputs lead to a 404.
                lastImport = DateTime.MinValue;
                StormCMSSystem.LogException(new Exception("Chyba mapování url", ex));
                strVirtualPath = "";
                strQueryString = "";
            }
        }

        /// <summary>
        /// Runs after the page's PreRenderComplete and puts back the path info and query string
        /// saved before the rewrite, so later stages of the page, such as rendering, see the
        /// request as it arrived. It reads HttpContext.Current, so it needs the request's own
        /// context with those Items set.
        /// </summary>
        void page_PreRenderComplete(object sender, EventArgs e)
        {
            //získám původní hodnoty
            HttpContext.Current.RewritePath(HttpContext.Current.Request.Path, HttpContext.Current.Items[ORIGINAL_PATHINFO].ToString(), HttpContext.Current.Items[ORIGINAL_QUERIES].ToString());
        }

        /// <summary>
        /// Načtení pravidel z XML
        /// </summary>
        /// <param name="filename"></param>
        private void importRules(string filename)
        {
            // nova pravidla se naplni stranou a zverejni az cela, soubezne pozadavky tak nenajdou prazdny seznam
            List<CoolRule> rules = new List<CoolRule>();
            // The write time is read before loading, so a change made during loading yields a
            // newer time and is picked up by a later request. Rules are sorted ascending by their
            // index element, equal indexes keeping file order; the (int) cast throws when a rule
            // has no index or an empty one, and the exception reaches the catch in mapNiceUrl.
            DateTime imported = System.IO.File.GetLastWriteTime(filename);
            var doc = XDocument.Load(filename);

            foreach (XElement rule in doc.Element("niceurl").Elements("rule").OrderBy(rule => (int)rule.Element("index")))
            {
                rules.Add(new CoolRule(rule));
            }
            // The new list and its time are published together under the lock; requests already
            // iterating the old list finish with it.
            lock (urlRules)
            {
                urlRules = rules;
                lastImport = imported;
            }
        }
        #endregion

        #region Objekty

        /// <summary>
        /// Delegát pro event zpracování pravidla
        /// </summary>
        public delegate void CoolUrlEventHandler(object sender, CoolUrlEventArgs e);

        /// <summary>
        /// The redirecttype text in niceurl.xml must match one of these names exactly; a rule
        /// without it gets ProcessPage, the first member.
        /// </summary>
        public enum RedirectType
        {
            ProcessPage,
            Redirect302,
            Redirect301,
            Transfer404,
            Transfer,
            CMSHandler
        }

        /// <summary>
        /// argumenty pro event
        /// </summary>
        public class CoolUrlEventArgs
        {
            /// <summary>
            /// rule na který se kouká
            /// </summary>
            public CoolRule Rule { get; set; }
            /// <summary>
            /// cílový soubor
            /// </summary>
            public string TargetFile { get; set; }

            /// <summary>
            /// Vytvoři argumenty pro event
            /// </summary>
            /// <param name="rule"></param>
            public CoolUrlEventArgs(CoolRule rule)
            {
                // TargetFile starts null, which mapNiceUrl treats as keeping the rule's own
                // target.
                this.Rule = rule;
            }
        }

        /// <summary>
        /// Prepisovaci pravidlo
        /// </summary>
        public class CoolRule
        {
            /// <summary>
            /// Fields from expr to redirectType hold configuration read once from niceurl.xml;
            /// match, obj, contextItems and the group values hold the result of the last DoMatch
            /// and are overwritten by the next call, which is why mapNiceUrl locks each rule while
            /// using it.
            /// </summary>
            private string expr = "";
            private Regex regex;
            private string targetFile;
            private string objectName = "";
            /// <summary>
            /// -1 means no nice-URL lookup; DoMatch queries WM24_NiceUrl only when this and
            /// objectName are both set.
            /// </summary>
            private int niceUrlGroup = -1;
            private bool targetMustExist;
            private string condition = "";
            /// <summary>
            /// Stays -1 when the rule has no index; importRules still requires one for sorting.
            /// </summary>
            private int index = -1;
            private RedirectType redirectType;
            private List<coolRuleGroup> groups = new List<coolRuleGroup>();
            private Match match;
            private DObject obj;

            private Dictionary<string, object> contextItems = new Dictionary<string, object>();

            /// <summary>
            /// Expression použitá v rule
            /// </summary>
            public string Expression
            {
                get { return expr; }
            }

            /// <summary>
            /// Jestli je nutné aby existoval cílový soubor, na který je přesměrováno
            /// </summary>
            public bool TargetMustExist
            {
                get { return targetMustExist; }
            }

            /// <summary>
            /// Index rule
            /// </summary>
            public int Index
            {
                get { return index; }
            }

            /// <summary>
            /// Cílový soubor - v privátní proměnné je originální hodnota z konfiguráku, za voláni get jsou doplněny hodnoty do 
            /// šablony z contextu
            /// </summary>
            public string TargetFile
            {
                // Placeholders {$n} take regex group n of the last match and {#n} the value of the
                // n-th rulegroup. Example: regex "^/produkt/(\d+)$", target "/page.aspx?id={$1}",
                // URL "/produkt/42" gives "/page.aspx?id=42".
                get
                {
                    var result = targetFile;

                    if (match != null && match.Success)
                    {
                        for (int i = 0; i < match.Groups.Count; i++)
                        {
                            result = result.Replace("{$" + i.ToString() + "}", match.Groups[i].Value);
                        }

                        for (int i = 0; i < groups.Count; i++)
                        {
                            result = result.Replace("{#" + i.ToString() + "}", groups[i].value.ToString());
                        }
                    }

                    // With a loaded object the template goes on to its ToString(string); without
                    // one, the greedy pattern deletes everything from the first '{' to the last
                    // '}', so "/a/{x}/b/{y}.aspx" becomes "/a/.aspx".
                    if (obj != null)
                    {
                        return obj.ToString(result);
                    }
                    else
                    {
                        result = Regex.Replace(result, "{.*}", "");
                        return result;
                    }
                }
            }

            /// <summary>
            /// Typ přesměrování
            /// </summary>
            public RedirectType RedirectType
            {
                get { return redirectType; }
            }

            public Dictionary<string, object> ContextItems
            {
                get { return contextItems; }
            }

            public DObject Obj
            {
                get { return obj; }
            }

            public Match Match
            {
                get { return match; }
            }

            /// <summary>
            /// Vytvoří rule
            /// </summary>
            /// <param name="rule"></param>
            public CoolRule(XElement rule)
            {
                // regex and targetfile are required and a missing element throws; the regex is
                // compiled once per import. Optional elements keep the field defaults; index and
                // redirecttype are skipped when empty, while niceurlgroup and targetmustexist
                // throw on text Convert cannot read, even empty.
                expr = rule.Element("regex").Value;
                regex = new Regex(expr, RegexOptions.Compiled);
                targetFile = rule.Element("targetfile").Value;

                if (rule.Element("objectname") != null)
                {
                    objectName = rule.Element("objectname").Value;
                }

                if (rule.Element("condition") != null)
                {
                    condition = rule.Element("condition").Value;
                }

                if (rule.Element("index") != null && rule.Element("index").Value != "")
                {
                    index = Convert.ToInt32(rule.Element("index").Value);
                }
                if (rule.Element("redirecttype") != null && rule.Element("redirecttype").Value != "")
                {
                    redirectType = (RedirectType)Enum.Parse(typeof(RedirectType), rule.Element("redirecttype").Value);
                }

                if (rule.Element("niceurlgroup") != null)
                {
                    niceUrlGroup = Convert.ToInt32(rule.Element("niceurlgroup").Value);
                }

                if (rule.Element("targetmustexist") != null)
                {
                    targetMustExist = Convert.ToBoolean(rule.Element("targetmustexist").Value);
                }

                foreach (var itemgroup in rule.Elements("rulegroup"))
                {
                    groups.Add(new coolRuleGroup(itemgroup));
                }
            }

            /// <summary>
            /// Matchuje url a zjistuje jestli se jedná o validní rule, pokud ano, tak do contextItems dá výstupní hodnoty
            /// </summary>
            /// <param name="url"></param>
            /// <returns></returns>
            public bool DoMatch(string url)
            {
                // obj is reset first so a failed match never leaves the object from an earlier
                // request.
                obj = null;
                match = regex.Match(url);

                if (match.Success == false)
                {
                    return false;
                }

                // The lookup runs only when objectName and niceUrlGroup are set and the regex has
                // that group; otherwise the rule matches on the regex alone. The captured text is
                // lowercased and searched in WM24_NiceUrl for this object type; no record, no
                // object, or activity other than 1 rejects the rule.
                if (objectName != "" && niceUrlGroup > -1 && match.Groups.Count > niceUrlGroup)
                {
                    string niceurl = match.Groups[niceUrlGroup].Value.ToLower();

                    ISelect set = StormSystem.Binder["WM24_NiceUrl"].Where("WM24_NiceUrl={0} AND WM24_Object={1}", niceurl, objectName);
                    if (set.Objects.Count > 0)
                    {
                        obj = StormSystem.Binder.GetObject(objectName, set.Objects[0]["L_id"].AsInt32Null_1);
                        if (obj == null)
                        {
                            return false;
                        }
                        else
                        {
                            //Narve kontrola - activity, pokud není 1(určeno k vystavení), nevracíme objekt
                            if (obj["activity"].AsInt32N != 1)
                            {
                                return false;
                            }

                            // The condition is first filled from the object by ToString and then
                            // evaluated; a false result rejects the rule.
                            if (!String.IsNullOrEmpty(condition))
                            {
                                if (!GlobalLib.Parser.ParseCondition(obj.ToString(condition)))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                // contextItems is rebuilt on each successful match. A group number beyond the
                // regex's group count is skipped. With addnumber set the captured text is parsed
                // as Int32 and offset: "3" with addnumber 1 gives 4, with 0 gives the number 3,
                // and non-numeric text throws. Two rulegroups with the same itemname throw on Add.
                contextItems.Clear();

                foreach (var group in groups)
                {
                    object result = null;
                    if (match.Groups.Count > group.group)
                    {
                        result = match.Groups[group.group].Value;

                        if (group.addnumber > -1)
                        {
                            result = Convert.ToInt32(result) + group.addnumber;
                        }

                        contextItems.Add(group.itemname, result);
                        group.value = result;
                    }
                }

                return true;
            }

            /// <summary>
            /// Drops the object and context items once the rule has been used; match and group
            /// values stay until the next DoMatch.
            /// </summary>
            public void Clean()
            {
                obj = null;
                contextItems.Clear();
            }

            /// <summary>
            /// Reprezentace group prvku
            /// </summary>
            protected class coolRuleGroup
            {
                /// <summary>
                /// group and itemname are required; addnumber is -1 when absent or empty, meaning
                /// the captured text is stored as a string. value holds the result of the last
                /// DoMatch for {#n} in TargetFile.
                /// </summary>
                public int group;
                public string itemname;
                public int addnumber;
                public object value;

                public coolRuleGroup(XElement e)
                {
                    group = Convert.ToInt32(e.Element("group").Value);
                    itemname = e.Element("itemname").Value;

                    addnumber = -1;
                    if (e.Element("addnumber") != null && e.Element("addnumber").Value != "")
                    {
                        addnumber = Convert.ToInt32(e.Element("addnumber").Value);
                    }
                }
            }
        }

        #endregion
    }
}
