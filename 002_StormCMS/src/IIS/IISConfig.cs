/*
 * Manages IIS sites through Microsoft.Web.Administration: it creates a site with HTTP port 80
 * bindings and an application pool, attaches a per-project pool to an existing site, adds and
 * removes host bindings, checks whether a site exists and restarts it. Each method opens its own
 * ServerManager and commits its own changes, so no state is shared between calls. CreateSite
 * commits the new site first, then opens fresh ServerManager instances to edit the site's
 * appSettings and to restart it.
 */
using System;
using System.Linq;
using Microsoft.Web.Administration;
using System.Threading;

namespace StormCMS.IIS {
   public class IISConfig {
      public static void CreateAppPool(string projectName) {
         // Example: project "blog" gives pool "blog_pool".
         string poolName = projectName + "_pool";

         ServerManager manager = new ServerManager();
         Site site = manager.Sites[projectName];
         if (site == null)
            throw new Exception(String.Format("Site '{0}' not exist.", projectName));

         ApplicationPool pool = manager.ApplicationPools[poolName];
         // The pool is created and assigned to the site's first application only when it is
         // missing; if it already exists, the site's pool assignment is left unchanged.
         if (pool == null){
            manager.ApplicationPools.Add(poolName);
            site.Applications[0].ApplicationPoolName = poolName;
            manager.CommitChanges();
         }
      }   
   
      ///<summary>Create a new site in IIS7+</summary>
      ///<param name="domain">Site Name</param>
      ///<param name="projectPath">Site Path</param>
      ///<param name="connectionString">Database connection string</param>
      ///<param name="defaultAppPool">Application Pool. When true, the default StormCMS pool is used. When false, a name based on domain is created</param>
      ///<param name="develDomain">Development domain.</param>
      public static void CreateSite(string domain, string projectPath, string connectionString, bool defaultAppPool, string develDomain, string netVesion = "") {
         ServerManager manager = new ServerManager();
         Site site = null;
         try {
            // Any exception from the lookup leaves site null, so the site is treated as missing
            // and created.
            site = manager.Sites[domain];
         } catch { }

         // An existing site keeps its bindings and pool, but the commit, connection string update
         // and restart below still run.
         if (site == null) {
            site = manager.Sites.Add(domain, projectPath, 80);
            site.ServerAutoStart = true;
            // Clear removes the binding that Sites.Add created, so the site ends with only the
            // three host bindings in "IP:port:host" form.
            site.Bindings.Clear();
            site.Bindings.Add(String.Format("*:{0}:{1}", 80, domain), "http");
            site.Bindings.Add(String.Format("*:{0}:{1}", 80, "www." + domain), "http");
            // Only the last label is replaced: "example.com" with develDomain "dev.local" gives
            // "example.dev.local", "a.b.com" gives "a.b.dev.local", and "intranet" takes the else
            // branch, giving "intranet.dev.local".
            if (domain.Contains("."))
               site.Bindings.Add(String.Format("*:{0}:{1}", 80, domain.Substring(0, domain.LastIndexOf(".")) + "." + develDomain), "http");
            else
               site.Bindings.Add(String.Format("*:{0}:{1}", 80, domain + "." + develDomain), "http");

            if (defaultAppPool) {
               site.Applications[0].ApplicationPoolName = "StormCMS";
            } else {
               string poolName = domain + "_pool";
               ApplicationPool pool = manager.ApplicationPools[poolName];

               if (pool == null) {
                  pool = manager.ApplicationPools.Add(poolName);
                  // The runtime version is set only on a pool created here; an existing pool keeps
                  // its version.
                  if (!String.IsNullOrEmpty(netVesion))
                     pool.ManagedRuntimeVersion = netVesion;
               }
               site.Applications[0].ApplicationPoolName = poolName;
            }
         }
         manager.CommitChanges();

         if (!String.IsNullOrEmpty(connectionString)) {
            // A fresh ServerManager reads the just-committed site's web configuration. Only an
            // existing "ConnectionString" entry is overwritten; if there is none, nothing is
            // added.
            manager = new ServerManager();
            site = manager.Sites[domain];
            ConfigurationElement item = site.GetWebConfiguration().GetSection("appSettings") as ConfigurationElement;
            foreach (ConfigurationElement element in item.GetCollection()) {
               if (element.Attributes["key"].Value.ToString() == "ConnectionString") {
                  element.Attributes["value"].Value = connectionString;
                  break;
               }
            }
            manager.CommitChanges();
         }

         //Restart the site in case of it is already running
         try {
            // Restart failures are ignored, so CreateSite does not fail after the site has been
            // committed.
            manager = new ServerManager();
            site = manager.Sites[domain];
            site.Stop();
            site.Start();
         } catch { }
      }


      public static void RestartSite(string domain) {
         ServerManager manager = new ServerManager();
         Site site = manager.Sites[domain];
         try {
            //Stop the site in case of it is already running
            site.Stop();
            // Errors while stopping or recycling are swallowed, and the one-second pause comes
            // before Start.
            manager.ApplicationPools[site.Applications[0].ApplicationPoolName].Recycle();

         } catch { }

         Thread.Sleep(1000);
         //Finally start the site
         site.Start();
      }

      public static bool SiteExist(string domain) {
         ServerManager manager = new ServerManager();
         Site site = null;
         try {
            site = manager.Sites[domain];
         } catch { }

         // A lookup that throws also counts as not existing.
         return (site != null);
      }

      /// <summary>
      /// Odstraní binding z aplikace v IIS
      /// </summary>
      /// <param name="domain">Hledaný název webu</param>
      public static void RemoveBinding(string domain, int bindIndex) {      
         var manager = new ServerManager();
         Site site = manager.Sites[domain];
         // bindIndex is a position in the site's binding collection, so it shifts after each
         // removal.
         site.Bindings.RemoveAt(bindIndex);
         manager.CommitChanges();
      }

      /// <summary>
      /// Appends new domain to exists IIS site
      /// </summary>
      /// <param name="siteName">IIS site name</param>
      /// <param name="hostName">New host binding</param>
      public static void AddBinding(string siteName, string hostName, bool addWWWToo = true) {
        ServerManager manager = new ServerManager();
        Site site = manager.Sites[siteName];
        // Several hosts may be given, separated by newlines or semicolons: "a.com;B.com\r\nc.com"
        // becomes "a.com", "b.com" and "c.com", and empty entries are dropped.
        hostName = hostName.Replace(Environment.NewLine, ";");
        foreach (string item in hostName.ToLower().Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)) {
          string host = item.ToLower().Trim();
          if (!site.Bindings.Any(it => it.Host.ToLower() == host)) {
            site.Bindings.Add(String.Format("*:{0}:{1}", 80, host), "http");
            if(addWWWToo && !item.StartsWith("www.") && !site.Bindings.Any(it => it.Host.ToLower() == "www."+host))
                site.Bindings.Add(String.Format("*:{0}:{1}", 80, "www."+host), "http");
          }
        }

        // All added bindings are saved in one commit.
        manager.CommitChanges();
      }
   }
}
