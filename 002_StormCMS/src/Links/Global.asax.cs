/*
 * Wires application-wide hooks into an ASP.NET app. InitApplication optionally installs a resolver
 * that loads missing assemblies from the CMSLibraries folder, preloads StormCMS and
 * DynamicObjects, and attaches request handlers. Those handlers turn off caching in debug mode,
 * send plain-HTTP requests to a certificate check when ForceHttps is set, and keep the last error
 * and its URL in the session.
 */
using System;
using System.Web;
using System.Web.Configuration;
using StormCMS;
using System.IO;
using System.Reflection;

namespace StormCMS.Links {
   public class Global {
      private static Assembly AppDomain_CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args) {
        string path = WebConfigurationManager.AppSettings["CMSLibraries"];
        string[] parts = args.Name.Split(",".ToCharArray());
        string assemblyFile = Path.Combine(path, parts[0] + ".dll");
        if (!File.Exists(assemblyFile)) {
          return null;
        }
        return Assembly.Load(File.ReadAllBytes(assemblyFile));
      }

      public static void InitApplication(HttpApplication app) {
        // Registered only when the setting exists, because the resolver combines that path.
        if (WebConfigurationManager.AppSettings["CMSLibraries"] != null)
          AppDomain.CurrentDomain.AssemblyResolve += AppDomain_CurrentDomain_AssemblyResolve;

        AppDomain.CurrentDomain.Load("StormCMS");
        AppDomain.CurrentDomain.Load("DynamicObjects");

        app.PreRequestHandlerExecute += app_PreRequestHandlerExecute;
        app.BeginRequest += app_BeginRequest;
        app.Error += new EventHandler(app_Error);
      }

      static void app_Error(object sender, EventArgs e) {
        HttpApplication application = (HttpApplication)sender;
        // Errors raised where no session exists are not recorded.
        if (application.Context.Session == null)
          return;
        Exception ex = application.Server.GetLastError();
        if (ex != null)
          application.Session["CMS_LastException"] = ex;
        application.Session["CMS_LastExceptionURL"] = application.Request.Url.ToString();
      }

      static void app_BeginRequest(object sender, EventArgs e) {
        if (StormCMSSystem.Debug) {
          HttpContext.Current.Response.Expires = 0;
          HttpContext.Current.Response.ExpiresAbsolute = DateTime.Now.AddDays(-2);
          HttpContext.Current.Response.CacheControl = "private";
          HttpContext.Current.Response.AddHeader("pragma", "no-cache");
        }
      }

      static void app_PreRequestHandlerExecute(object sender, EventArgs e) {
        HttpApplication application = (HttpApplication)sender;
        if (WebConfigurationManager.AppSettings["ForceHttps"] != null) {
          // The check page itself is exempt so the redirect cannot loop; any value of ForceHttps,
          // even an empty one, enables this.
          if (!application.Request.Url.ToString().ToLower().Contains("cmssystem.aspx")) {
            if (!application.Request.IsSecureConnection) {
              application.Response.Redirect("CMSSystem.aspx?cm_action=checkCertificate", true);
            }
          }
        }
      }
   }
}
