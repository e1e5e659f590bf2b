/*
 * Sets up the CMS web application and reacts to its lifetime, request and error events. At start
 * it installs the PDF font resolver, builds the CMS system and registers the virtual path
 * provider. When the SqlCaching setting is on, it also starts SQL change notifications, and it
 * stops them again at shutdown. Each request may be sent to a certificate check page over HTTPS,
 * and per-request Velocity state is cleared. Unhandled errors are logged, stored in Application
 * and Session, and shown through CMSHandler, while 404s are answered with the custom error file.
 */
using System;
using System.Web;
using System.Web.SessionState;
using EvnoTia;
using DynamicObjects;
using System.Resources;
using System.Web.Configuration;
using System.IO;
using System.Security.Principal;
using System.Threading;

namespace StormCMS
{
	public class Global : System.Web.HttpApplication
	{
		/// <summary>
		/// Subclasses can override this to build a different system object; the instance created
		/// here is not kept in any field.
		/// </summary>
		protected virtual void createSystem()
		{
			new StormCMSSystem();
		}

		#region " Web Form Designer Generated Code "

		public Global()
		{
			InitializeComponent();
		}

		protected virtual void Application_Start(Object sender, EventArgs e)
		{
			// The font resolver is set before createSystem, so the PDF library has fonts before
			// the system is built.
			PdfSharp.Fonts.GlobalFontSettings.FontResolver = new DejaVuFontResolver();
			createSystem();
			// Mono's cache reads its settings through the virtual path provider on its first insert, which the provider's own map makes: insert first
			Context.Cache.Insert(typeof(xStormCMSVirtualPathProvider).FullName, DateTime.Now);
			System.Web.Hosting.HostingEnvironment.RegisterVirtualPathProvider(new xStormCMSVirtualPathProvider());

			// Notifications start only when the setting is exactly "true", in any letter case; a
			// missing or other value leaves SQL caching off.
			if (WebConfigurationManager.AppSettings["SqlCaching"] != null && WebConfigurationManager.AppSettings["SqlCaching"].ToLower() == "true")
			{
                // The db_string connection string must be present, or startup stops with an
                // exception before SqlDependency is touched.
                if (WebConfigurationManager.ConnectionStrings["db_string"] == null)
				    throw new Exception("Není nastaven web.config pro SqlCaching. Použijte webprojects.");
                System.Data.SqlClient.SqlDependency.Start(StormCMSSystem.ConnectionString);
                System.Web.Caching.SqlCacheDependencyAdmin.EnableNotifications(StormCMSSystem.ConnectionString);
			}
		}

        private System.Reflection.Assembly currentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var path = Path.Combine(System.Web.Hosting.HostingEnvironment.MapPath("/"), "..\\Libraries\\GAC");
            var assemblyName = new System.Reflection.AssemblyName(args.Name);
            var assemblyFile = Path.Combine(path, assemblyName.Name + ".dll");

            if (System.IO.File.Exists(assemblyFile))
                return System.Reflection.Assembly.LoadFrom(assemblyFile);
            else
                throw new Exception(string.Format("Knihovna {0} nenalezena.", args.Name));
        }

		protected virtual void Application_PreRequestHandlerExecute(Object sender, EventArgs e)
		{
			// Any value of ForceHttps turns the check on. Local addresses are left out, and so is
			// CMSSystem.aspx, which is the redirect target; without that exclusion the redirect
			// would send itself back to itself.
			if (WebConfigurationManager.AppSettings["ForceHttps"] != null && !Request.Url.ToString().ToLower().Contains("cmssystem.aspx") && !Request.Url.ToString().ToLower().Contains("//localhost") && !Request.Url.ToString().ToLower().Contains(".local/") && !Request.Url.ToString().ToLower().Contains("//127.0.0.1"))
				if (!Request.IsSecureConnection)
					Response.Redirect("CMSSystem.aspx?cm_action=checkCertificate", true);
		}

		protected void Session_Start(Object sender, EventArgs e)
		{
            // A null Binder means the shared system state is not loaded, so the first session
            // after that reloads it.
            if (StormSystem.Binder == null)
                StormCMSSystem.Reload();
		}

		protected void Application_BeginRequest(Object sender, EventArgs e)
		{
		}

		protected void Application_EndRequest(Object sender, EventArgs e)
		{
            // Drops the per-request Velocity engine so it is not held after the response.
            Context.Items["VelocityEngine"] = null;
		}

		protected void Application_AuthenticateRequest(Object sender, EventArgs e)
		{
		}

		protected void Application_Error(Object sender, EventArgs e)
		{
			Exception ex = Server.GetLastError();
			if (ex != null)
			{
				// Invalid view state and the thread aborts raised by Redirect or End are not
				// logged or shown.
				if (ex is System.Web.UI.ViewStateException)
					return;
				if (ex is System.Threading.ThreadAbortException)
					return;

				if (ex is HttpException)
				{
					int code = ((HttpException)ex).GetHttpCode();
					// Every 404 returns here. The custom page is written only when customErrors
					// has a DefaultRedirect; otherwise the error stays uncleared for ASP.NET to
					// handle.
					if (code == 404)
					{
						CustomErrorsSection cfg = WebConfigurationManager.GetSection("system.web/customErrors") as CustomErrorsSection;
						if (cfg != null && !string.IsNullOrEmpty(cfg.DefaultRedirect) && HttpContext.Current != null)
						{
							this.Server.ClearError();
							HttpContext.Current.Response.Clear();
							HttpContext.Current.Response.StatusCode = code;

							// The DefaultRedirect file is written as the body with status 404,
							// rather than sent as a redirect, so the client still sees the
							// original URL and status.
							HttpContext.Current.Response.WriteFile(this.Server.MapPath(cfg.DefaultRedirect));
							HttpContext.Current.Response.End();
						}

						return;
					}
				}

                StormCMSSystem.LogException(ex);

				// The last exception and its URL are kept application-wide, and in the session
				// below, so a later page can read them.
				Application["CMS_LastException"] = ex;
				if (HttpContext.Current != null)
					Application["CMS_LastExceptionURL"] = HttpContext.Current.Request.Url.ToString();
			}

			if (HttpContext.Current != null)
			{
				if (HttpContext.Current.Session != null)
				{
					HttpContext.Current.Session["CMS_LastException"] = ex;
					HttpContext.Current.Session["CMS_LastExceptionURL"] = Request.Url.ToString();
				}

                // This also runs when GetLastError returned null, so ShowError may receive a null
                // exception.
                CMSHandler.ShowError(HttpContext.Current, ex, "");

				this.Server.ClearError();
			}
		}

		protected void Session_End(Object sender, EventArgs e)
		{
            StormCMSSystem.SessionEnding();
		}

		protected void Application_End(Object sender, EventArgs e)
		{
            // Uses the same "true" test as Application_Start, so notifications are stopped only if
            // they were started.
            if (WebConfigurationManager.AppSettings["SqlCaching"] != null && WebConfigurationManager.AppSettings["SqlCaching"].ToLower() == "true")
                System.Data.SqlClient.SqlDependency.Stop(StormCMSSystem.ConnectionString);
		}

		#region " Web Form Designer generated code "
		//Required by the Web Form Designer
		private void InitializeComponent()
		{

		}
		#endregion

		#endregion
	}
}
