/*
 * Checks the gallery page, its file lists, and the images and files they link to. Browser reads
 * the pages, and Download fetches bytes with a plain HttpClient that has no session. ImageSize
 * decodes a download with System.Drawing to compare sizes. The last test logs in, uploads a file
 * through the add-file form and downloads it back anonymously.
 */
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>The gallery, the image and file lists, and the resized images they show.</summary>
    public class GalleryTests
    {
        /// <summary>The site's answer to path as bytes.</summary>
        internal static byte[] Download(string path)
        {
            // A new client is made per call and the result is awaited by blocking.
            // GetByteArrayAsync fails on a non-success status.
            using (HttpClient client = new HttpClient())
                return client.GetByteArrayAsync(Browser.Root + path).Result;
        }

        internal static Size ImageSize(string path)
        {
            using (Image image = Image.FromStream(new MemoryStream(Download(path))))
                return image.Size;
        }

        [Fact]
        public void Gallery_ListsItsImages_AResizedImageHasTheAskedSize()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/content/cz/galerie.aspx");
                // Group 1 is the lightbox link to the detail image and group 2 is the preview's
                // src.
                Match city = Regex.Match(html, "<a href=\"([^\"]+)\" rel=\"lightbox\\[galerie\\]\" title=\"Město v dešti\"><img src=\"([^\"]+)\"");
                Assert.True(city.Success, html);
                Assert.Contains("title=\"Les po dešti\"", html);
                // 640x480 fitted into 200x150 keeps the 4:3 ratio exactly.
                Assert.Equal(new Size(200, 150), ImageSize(city.Groups[2].Value)); // the preview, 640x480 made smaller
                Assert.Equal(new Size(640, 480), ImageSize(city.Groups[1].Value)); // the detail: never made bigger

                // Fitted into a 120x120 box, the image comes out 90x120, so its aspect ratio is
                // kept and its longer side is 120.
                Assert.Equal(new Size(90, 120), ImageSize("/CMSSystem.aspx?cm_action=getimage&imageUrl=/images/galerie/les.jpg&imageWidth=120&imageHeight=120"));
                Assert.Equal(new Size(100, 75), ImageSize("/CMSSystem.aspx?cm_action=getimage&imageUrl=/images/neni.jpg&imageWidth=120&imageHeight=120")); // blank.jpg
            }
        }

        [Fact]
        public void FileList_LinksItsFiles()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/content/cz/galerie.aspx");
                Assert.Contains("<a href=\"/files/soubory/navod.txt\">Návod k údržbě</a> <span class=\"file-name\">Návod.txt</span>", html);
                // The price list is downloaded through its link, and its text is read as UTF-8.
                string price = Regex.Match(html, "<a href=\"([^\"]+)\">Ceník deštníků</a>").Groups[1].Value;
                Assert.Contains("Skládací deštník Mini (DST-01): 390 Kč", Encoding.UTF8.GetString(Download(price)));
            }
        }

        [Fact]
        public void FolderGallery_FullSizeLinkSendsTheImageAlone()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/content/cz/galerie.aspx");
                // The cached preview's name is the image path with '/' turned into '_', then the
                // width and height.
                Assert.Contains("<img class=\"cmsGalleryIMG\" src=\"/cache/img/_images_galerie_mesto.jpg_200_150.jpg\" alt=\"mesto\"", html);
                // The getImage link gives the same bytes as the original file.
                Assert.Equal(Download("/images/galerie/mesto.jpg"), Download("/content/cz/galerie.aspx?getImage=mesto.jpg"));
            }
        }

        [Fact]
        public void UploadedFile_ItsLinkGivesTheFile()
        {
            using (Browser site = new Browser())
            {
                site.LogIn("admin", "admin");
                // The logged-in page offers a "Přidat soubor" link with a single-quoted href,
                // which is cut to its path and query.
                string add = new System.Uri(System.Net.WebUtility.HtmlDecode(Regex.Match(site.Get("/content/cz/galerie.aspx"), "href='([^']+)'>Přidat soubor<").Groups[1].Value)).PathAndQuery;
                // field is the name prefix in front of WM12_Title; the other fields share it.
                string html = site.Get(add), field = Regex.Match(html, "name=\"([^\"]+)WM12_Title\"").Groups[1].Value;
                site.PostFile(add, Browser.Form(html, field + "WM12_ModuleKey", "soubory", field + "WM12_Title", "Ceník 2025", Regex.Match(html, "name=\"([^\"]+_Button_save)\"").Groups[1].Value, "Uložit"),
                    field + "WM12_FileUrl", "Cenik-2025.pdf", Encoding.UTF8.GetBytes("%PDF-1.4 ceník 2025"));
                // The anonymous download through the new link returns exactly the bytes that were
                // uploaded.
                Assert.Equal("%PDF-1.4 ceník 2025", Encoding.UTF8.GetString(Download(Regex.Match(site.Get("/content/cz/galerie.aspx"), "<a href=\"([^\"]+)\">Ceník 2025</a>").Groups[1].Value)));
            }
        }
    }
}
