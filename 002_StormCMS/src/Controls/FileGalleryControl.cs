/*
 * Shows a paged image gallery of one folder under FileRoot and also serves the images themselves.
 * OnInit resolves the folder from the dir query value and answers 404 for any folder that IsWithin
 * places outside the root. A getImage request short-circuits the page: the named file, or a cached
 * resized copy when width is given, is streamed and the response ended. Otherwise it builds a back
 * link, links to visible subfolders, one lightbox thumbnail per image on the current page and a
 * pager, all under a single cmsGallery div.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using StormCMS.AppData;
using System.IO;
using GlobalLib;

namespace StormCMS.Controls 
{
    public class FileGalleryControl : ViewStateAttributeControl
    {
        string treeParamName = "";
        int previewWidth = 200;
        int previewHeight = 150;
        int displayWidth = 800;
        int displayHeight = 600;
        /// <summary>
        /// Semicolon-separated folder names to leave out of the listing, compared without regard to
        /// case.
        /// </summary>
        string hidenFolders = "";
        /// <summary>
        /// Either a disk path or a site-relative path; OnInit uses it as a disk path when that
        /// directory exists and otherwise maps it with Server.MapPath.
        /// </summary>
        string fileRoot = "/";
        /// <summary>
        /// When true, the thumbnail and detail links point straight at the cached resized files
        /// instead of going back through this page's getImage handler.
        /// </summary>
        bool preloadedPreview = true;
        bool preloadedDetail = true;
        bool allowRoot;
        /// <summary>
        /// Switches the separator used when building baseurl from / to \, so baseurl becomes a disk
        /// path instead of a URL path.
        /// </summary>
        bool absolutePath;
        /// <summary>
        /// Number of images per page; zero or less shows every image and no pager.
        /// </summary>
        int pageSize = 20;
        #region properties
        public bool PreloadedPreview
        {
            get { return preloadedPreview; }
            set { preloadedPreview = value; }
        }

        public bool PreloadedDetail
        {
            get { return preloadedDetail; }
            set { preloadedDetail = value; }
        }

        public bool AbsolutePath
        {
            get { return absolutePath; }
            set { absolutePath = value; }
        }
        public int PageSize
        {
            get { return pageSize; }
            set { pageSize = value; }
        }

        public string HidenFolders
        {
            get { return hidenFolders; }
            set { hidenFolders = value; }
        }

        public string FileRoot
        {
            get { return fileRoot; }
            set { fileRoot = value; }
        }

        public int PreviewWidth
        {
            get { return this.previewWidth; }
            set { this.previewWidth = value; }
        }
        public int PreviewHeight
        {
            get { return this.previewHeight; }
            set { this.previewHeight = value; }
        }
        public int DisplayWidth
        {
            get { return this.displayWidth; }
            set { this.displayWidth = value; }
        }
        public int DisplayHeight
        {
            get { return this.displayHeight; }
            set { this.displayHeight = value; }
        }
        #endregion
        #region constructor & init

        /// <summary>
        /// Reports whether path is root itself or lies beneath it, after both are made absolute,
        /// which also resolves any .. segments. A separator is appended before StartsWith so that a
        /// sibling with a longer name does not pass: with root C:\g, C:\g\a is within but
        /// C:\gallery is not. Case is ignored.
        /// </summary>
        private static bool IsWithin(string root, string path)
        {
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        public FileGalleryControl()
        {
          
        }
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);


            HtmlGenericControl treeBase = new HtmlGenericControl("div");
            treeBase.Attributes.Add("class", "cmsGallery");
            Controls.Add(treeBase);

            StormCMSSystem.AddLightBox(Page);

            URL url = new URL(Page.Request.Url.ToString());
            //mapování root

            DirectoryInfo actual;

            // fileRoot is tried as a disk directory first; it is treated as a virtual path only if
            // that directory does not exist.
            string baseDir = Path.GetFullPath(fileRoot);
            if (!Directory.Exists(baseDir)) baseDir = Page.Server.MapPath(fileRoot);

            string rootDir = baseDir;
            if (url.Query["dir"] != null)
            {
                // Leading slashes are removed because Path.Combine would otherwise take a rooted
                // dir value alone and drop baseDir.
                baseDir = Path.Combine(baseDir, url.Query["dir"].TrimStart('/', '\\'));
                // The resolved folder must stay inside the root, so a dir value climbing out with
                // .. ends the request with 404.
                if (!IsWithin(rootDir, baseDir)) throw new HttpException(404, "Not Found");
            }
            actual = new DirectoryInfo(baseDir);

            string slash = "/";
            if (absolutePath) slash = "\\"; //jen v lcoalhost je mozne resit úplnou cesty na disk...

            // baseurl is the address of the current folder used to build image links; fileRoot
            // /img with dir /a/b gives /img/a/b/.
            string baseurl = fileRoot;
            if (baseurl != "" && !baseurl.EndsWith(slash)) baseurl += slash;

            if (url.Query["dir"] != null)
            {
                string b = url.Query["dir"].Replace("/", slash);
                if (b.StartsWith(slash))
                {
                    baseurl += b.Substring(1);
                }
                else
                {
                    baseurl += b;
                }
            }

            if (baseurl != "" && !baseurl.EndsWith(slash)) baseurl += slash;

            if (!String.IsNullOrEmpty(Request["getImage"]))
            {
                // The image name is checked against the current folder in the same way, so
                // getImage cannot reach outside it.
                if (!IsWithin(actual.FullName, Path.Combine(actual.FullName, Request["getImage"]))) throw new HttpException(404, "Not Found");
                Response.Clear();
                Response.ContentType = "image/jpg";
                // With width set, a resized copy from the cache is sent, and a missing height
                // converts to 0. Without width, the original file is sent as is. Response.End
                // stops the rest of the page from being built.
                if (!String.IsNullOrEmpty(Request["width"]))
                {
                    string cachedImageUrl = StormCMSSystem.GetCachedImageURL(baseurl + Request["getImage"], Convert.ToInt32(Request["width"]), Convert.ToInt32(Request["height"]));
                    Response.TransmitFile(Server.MapPath(cachedImageUrl));
                }
                else
                {
                    Response.TransmitFile(Path.Combine(actual.FullName, Request["getImage"]));
                }
                Response.End();
                return;

            }
            HtmlGenericControl header = new HtmlGenericControl("div");
                header.Attributes.Add("class", "cmsTreeItemHeader");
                treeBase.Controls.Add(header);

            //zpět
            if (url.Query["dir"] != null && url.Query["dir"] != "/" && url.Query["dir"] != "")
            {
                URL href = new URL(Page.Request.Url.ToString());
                string newHref = "";
                if (url.Query["dir"] != null)
                {
                    newHref = url.Query["dir"];
                }
                // The trailing slash is dropped before looking for a separator. The back link then
                // keeps only the text before the first slash, so a/b/ gives a, and a single level
                // such as a gives an empty dir.
                if (newHref.EndsWith("/")) newHref = newHref.Substring(0, newHref.Length - 1);

                if (newHref.Contains("/"))
                {
                    newHref = newHref.Substring(0, newHref.IndexOf("/"));
                    href.Query["dir"]= newHref;
                }
                else
                {
                    href.Query["dir"] = "";
                }
                
                
                header.Controls.Add (new LiteralControl ("<div class=\"cmsTreeLI\"><a href=\""+href.ToString()+"\">Zpět ..</a></div>"));
                header.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div>"));
            }

            //adresáře
            SortedList<string, int> hf = new SortedList<string, int>();
            
            // Names are upper-cased once here, and each subfolder name is upper-cased before
            // lookup, which makes the match case-insensitive; repeated names are stored once.
            foreach (string sup in hidenFolders.ToUpper().Split(';'))
            {
                if (!hf.ContainsKey(sup)) hf.Add(sup,0);
            }

            // SortedList keeps the folder links in name order.
            SortedList<string, DirectoryInfo> folders = new SortedList<string, DirectoryInfo>();
            foreach (DirectoryInfo dir in actual.GetDirectories())
            {
                if (!hf.ContainsKey(dir.Name.ToUpper()))
                {
                    folders.Add(dir.Name, dir);
                }
            }
            
            foreach (KeyValuePair<string,DirectoryInfo> kv in folders)
            {
                DirectoryInfo dir = kv.Value;
                string query = "";
                if (url.Query["dir"] != null)
                {
                    query = url.Query["dir"];
                }
                // The current dir gets a trailing slash before the subfolder name is appended, so
                // dir a plus subfolder b links to dir=a/b; at the root the link is just dir=b.
                if (query != "" && !query.EndsWith("/"))
                {
                    query = query + "/";
                }
                header.Controls.Add(new LiteralControl("<div><a href=\""+url.BaseUrl+"?dir="+query+dir.Name+"\">" + dir.Name + "</a></div>"));
                header.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div>"));
            }
            treeBase.Controls.Add(new LiteralControl("<br/>"));

            // Images of all five extensions are merged into one list keyed and sorted by file
            // name, and SortedList.Add requires each key to be unique.
            SortedList<string, FileInfo> files = new SortedList<string, FileInfo>();

            foreach (FileInfo file in actual.GetFiles("*.jpg"))
            {
                files.Add(file.Name, file);
            }
            foreach (FileInfo file in actual.GetFiles("*.jpeg"))
            {
                files.Add(file.Name, file);
            }
            foreach (FileInfo file in actual.GetFiles("*.png"))
            {
                files.Add(file.Name, file);
            }
            foreach (FileInfo file in actual.GetFiles("*.gif"))
            {
                files.Add(file.Name, file);
            }
            foreach (FileInfo file in actual.GetFiles("*.bmp"))
            {
                files.Add(file.Name, file);
            }
            int i = 0;
            int pageIndex = 0;
            if (Page.Request["page"] != null && Page.Request["page"] != "")
            {
                pageIndex = Convert.ToInt32( Page.Request["page"]);
            }
            // i counts images from 1. With pageSize 20 and page 1, images 1 to 20 are skipped, 21
            // to 40 are added, and the loop stops at 41; with pageSize zero or less every image is
            // added.
            foreach (FileInfo file in files.Values)
            {
                i++;
                if (pageSize > 0 && i > ((pageIndex + 1) * pageSize)) break;

                if (pageSize <= 0 || i > (pageIndex * pageSize))
                {
                    HtmlGenericControl div = new HtmlGenericControl("div");
                    div.Attributes.Add("class", "cmsGalleryPhoto");
                    treeBase.Controls.Add(div);

                    string fileURL = baseurl + file.Name;
                    string fileName = file.Name.Substring(0, (file.Name.Length - file.Extension.Length));

                    // By default both links go back through this page's getImage handler with the
                    // wanted size; the preloaded flags replace them with the cached image URL.
                    string previewURL = StormCMSSystem.ChangeUrl(String.Format("getImage={0}&width={1}&height={2}", file.Name, previewWidth, previewHeight));
                    if (preloadedPreview) previewURL = StormCMSSystem.GetCachedImageURL(fileURL, previewWidth, previewHeight);


                    string displayURL = StormCMSSystem.ChangeUrl(String.Format("getImage={0}&width={1}&height={2}", file.Name, displayWidth,DisplayHeight));
                    if (preloadedDetail) displayURL = StormCMSSystem.GetCachedImageURL(fileURL, displayWidth, displayHeight);

                    // The lightbox title carries an escaped link to the full-size image, which a
                    // getImage request without width sends unresized.
                    string lightBoxTitle = String.Format("{0} - &lt;a href='{1}'&gt;Plná velikost &lt;/a&gt; ", file.Name.Substring(0, (file.Name.Length - file.Extension.Length)),StormCMSSystem.ChangeUrl(String.Format("getImage={0}", file.Name)));
                    div.Controls.Add (new LiteralControl("<a href=\""+ displayURL + "\" rel=\"lightbox[0]\" title=\""+ lightBoxTitle + "\" >"));

                    div.Controls.Add(new LiteralControl("<img class=\"cmsGalleryIMG\" src=\""+previewURL+"\" alt=\""+fileName+"\" title=\""+fileName+"\" /></a>"));
                    div.Controls.Add(new LiteralControl("<div class=\"cmsPhotoTitle\">" + fileName + "</div>"));
                    div.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div>"));
                }
            }
            treeBase.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div>"));

            if (pageSize > 0 && files.Count > pageSize)
            {
                // pages is the last zero-based page index: 45 images at 20 per page give
                // ceil(2.25) - 1 = 2, so links 1 to 3 are shown.
                int pages = (int)Math.Ceiling((double)files.Count / pageSize) - 1;
                HtmlGenericControl pageG = new HtmlGenericControl("div");
                pageG.Attributes["class"] = "fileGalleryPages";
                pageG.Controls.Add(new LiteralControl ("<div class=\"fileGalleryPagesControls\">"));
                // The previous and next arrows become plain text on the first and last page; on
                // other pages they link by rewriting the page query value.
                if (pageIndex == 0)
                {
                    pageG.Controls.Add(new LiteralControl("<span >&lt;&lt;</span>"));
                }
                else
                {
                    pageG.Controls.Add(new LiteralControl("<a href=\"" + URL.ChangeQuery(Page.Request.Url.ToString(), "page=" + (pageIndex - 1).ToString()) + "\">&lt;&lt;</a>")); 
                }

                for (int p = 0; p <= pages; p++)
                {
                    if (pageIndex == p)
                    {
                        pageG.Controls.Add(new LiteralControl("<span >" + (p+1).ToString() + "</span>"));
                    }
                    else
                    {
                        pageG.Controls.Add(new LiteralControl("<a href=\"" + URL.ChangeQuery(Page.Request.Url.ToString(), "page=" + (p).ToString()) + "\">" +(p+1).ToString() + "</a>")); 
                    }
                }

                if (pageIndex == pages)
                {
                    pageG.Controls.Add(new LiteralControl("<span >&gt;&gt;</span>"));
                }
                else
                {
                    pageG.Controls.Add(new LiteralControl("<a href=\"" + URL.ChangeQuery(Page.Request.Url.ToString(), "page=" + (pageIndex + 1).ToString()) + "\">&gt;&gt;</a>")); 
                }

                pageG.Controls.Add(new LiteralControl("</div>"));
                treeBase.Controls.Add(pageG);
            }

        }

      
        #endregion
    }
}
