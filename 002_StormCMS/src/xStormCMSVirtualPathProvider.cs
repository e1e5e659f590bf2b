/*
 * Serves admin pages and two script libraries from a "profile" folder beside the site root rather
 * than from the site itself. GetFilePath maps virtual paths starting with admin, js/jquery or
 * js/tiny_mce to physical paths there, and the overrides return a CMSVirtualFile or CMSVirtualDir
 * for mapped paths that exist. Found mappings are kept in a dictionary shared through
 * HttpRuntime.Cache, so every instance reuses them. Other paths go to the previous provider
 * through the base calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Web.Caching;
using System.Web.Compilation;
using System.Web.Hosting;
using System.Web;
using PM10_Utils;
using System.Text.RegularExpressions;
using PM01_Locales;
using PM10_StormCMS;

namespace StormCMS
{
    public class xStormCMSVirtualPathProvider : System.Web.Hosting.VirtualPathProvider                            
    {
        #region ------- Constants -------
        private const string VIRTUAL_PATH_DICTIONARY = "VIRTUAL_PATH_DICTIONARY";
        #endregion

        /// <summary>
        /// The item is inserted without expiry, but the cache may still drop it; the next access
        /// then starts an empty dictionary and the mappings are found again. Files and directories
        /// share this one dictionary, keyed by virtual path.
        /// </summary>
        private Dictionary<string,string> files
        {
            get{
                Dictionary<string,string> dict = (Dictionary<string,string>)HttpRuntime.Cache[VIRTUAL_PATH_DICTIONARY];
                if (dict == null)
                {
                    dict = new Dictionary<string, string>();
                    HttpRuntime.Cache.Insert(VIRTUAL_PATH_DICTIONARY, dict);
                }                
                return dict;
            }
        }

        #region ------- Properties -------
        private string basePath = "";

        #endregion

        public xStormCMSVirtualPathProvider()
        {
            // Needs an HttpContext at construction. If "/" maps to D:\web\site, basePath becomes
            // D:\web\profile.
            DirectoryInfo info = new DirectoryInfo(HttpContext.Current.Server.MapPath("/"));
            basePath = Path.Combine(info.Parent.FullName, "profile");
        }
        #region ------- class methods -------

        
        private bool getPath(string regex, string virtualPath, string root, ref string path)
        {
            // The root is matched without case; the mapped physical path keeps the path's case.
            // Leading slashes are stripped because Path.Combine would otherwise discard root
            // for a rooted second part.
            Match m = Regex.Match(virtualPath, regex, RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string url = m.Groups["path"].Value;
                while (url.StartsWith("/") || url.StartsWith("\\")) url = url.Substring(1);

                path = Path.Combine(root, url);
                return true;
            }
            return false;
        }
        public string GetFilePath(string virtualPath)
        {
            string path = "";
            // Example: "~/admin/Default.aspx" maps to profile\admin\v3\Default.aspx. The pattern
            // needs no slash after "admin", so "/adminx" also matches, with path "x".
            if (getPath("^(~)?(/)?(admin)(?<path>/?.*)$", virtualPath, Path.Combine(Path.Combine(basePath, "admin"), "v3"), ref path))
            {
                return path;
            }
            if (getPath("^(~)?(/)?(js/jquery)(?<path>/?.*)$", virtualPath, Path.Combine(basePath, "jquery"), ref path))
            {
                return path;
            }
            if (getPath("^(~)?(/)?(js/tiny_mce)(?<path>/?.*)$", virtualPath, Path.Combine(basePath, "tiny_mce"), ref path))
            {
                return path;
            }
            // Null tells callers that the path is not served from profile.
            return null;
        }

        public string GetDirPath(string virtualPath)
        {
            return GetFilePath(virtualPath);
        }

        public override bool DirectoryExists(string virtualPath)
        {
            // Locks the shared dictionary itself, so every instance contends on the same lock.
            lock (files)
            {
                // A cached path is checked on disk again each time, so a removed folder reports
                // false instead of consulting the base provider.
                if (files.ContainsKey(virtualPath)) return Directory.Exists(files[virtualPath]);

                string path = GetFilePath(virtualPath);
                if (!string.IsNullOrEmpty(path))
                {
                    // A mapped path is cached only when the folder exists. Unlike FileExists, a
                    // mapped but missing folder returns false without asking the base provider.
                    if (Directory.Exists(path))
                    {
                        files.Add(virtualPath, path);
                        return true;
                    }
                    else return false;
                }
            }
            return base.DirectoryExists(virtualPath);
        }

        /// <summary>
        /// Mapped-but-missing and unmapped paths are asked of the previous provider, as GetFile does.
        /// </summary>
        public override bool FileExists(string virtualPath)
        {
            lock (files)
            {
                if (files.ContainsKey(virtualPath))
                {
                    return File.Exists(files[virtualPath]);
                }

                string path = GetFilePath(virtualPath);
                if (!string.IsNullOrEmpty(path))
                {
                    if (File.Exists(path))
                    {
                        files.Add(virtualPath, path);
                        return true;
                    }
                }
            }
            return base.FileExists(virtualPath);
        }

        public override System.Web.Hosting.VirtualDirectory GetDirectory(string virtualPath)
        {
            // Each call builds a fresh CMSVirtualDir, which scans the whole folder tree.
            if (files.ContainsKey(virtualPath) && Directory.Exists(files[virtualPath])) return new CMSVirtualDir(virtualPath, files[virtualPath]);

            string path = GetFilePath(virtualPath);
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) return new CMSVirtualDir(virtualPath, path);
            return base.GetDirectory(virtualPath);
        }

        public override System.Web.Hosting.VirtualFile GetFile(string virtualPath)
        {
            // A cached mapping is used without a disk check; if the file has gone, the
            // CMSVirtualFile constructor throws FileNotFoundException.
            if (files.ContainsKey(virtualPath)) return new CMSVirtualFile(virtualPath, files[virtualPath]);

            string path = GetFilePath(virtualPath);
            if (!string.IsNullOrEmpty(path) && File.Exists(path)) return new CMSVirtualFile(virtualPath, path); 
            return base.GetFile(virtualPath);
        }

        public override CacheDependency GetCacheDependency(
          string virtualPath, IEnumerable virtualPathDependencies, DateTime utcStart)
        {
            // FileExists also fills the dictionary. A mapped file gets a dependency on its
            // physical path, a file found only by the base provider gets the base dependency, and
            // a missing path or a directory gets null.
            if (FileExists(virtualPath))
            {
                if (files.ContainsKey(virtualPath))
                    return new CacheDependency(files[virtualPath], utcStart);
                else return base.GetCacheDependency(virtualPath, virtualPathDependencies, utcStart);
            }
            return null;
        }
        #endregion
    }
}
