/*
 * Drives the site over HTTP with one Browser per test and checks what CMSSystem.aspx answers for
 * several cm_action values. These are two product feeds parsed as XML, a file download, the debug
 * page before and after a login, and a script that a page links to.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>The product feeds of CMSHandler and the shared files the virtual path provider serves.</summary>
    public class HandlerTests
    {
        [Fact]
        public void ProductFeeds_ListTheVisibleProducts()
        {
            using (Browser site = new Browser())
            {
                // XDocument.Parse throws on a malformed feed, so the feed has to be well-formed
                // XML before any item is checked.
                XDocument feed = XDocument.Parse(site.Get("/CMSSystem.aspx?cm_action=zbozi_cz&rebuild=1"));
                // Single fails both when item 7011 is missing and when it is listed twice.
                XElement helmet = feed.Root.Elements("SHOPITEM").Single(i => (string)i.Element("ITEM_ID") == "7011");
                Assert.Equal("Horská přilba Skála", (string)helmet.Element("PRODUCTNAME"));
                Assert.Equal(Browser.Root + "/cz/katalog/horska-prilba-skala.html", (string)helmet.Element("URL"));
                Assert.Contains(feed.Root.Elements("SHOPITEM"), i => (string)i.Element("ITEM_ID") == "7010");
                Assert.DoesNotContain(feed.Root.Elements("SHOPITEM"), i => (string)i.Element("ITEM_ID") == "7012"); // hidden

                // a feed of the site's own template, zipped
                using (ZipArchive zip = new ZipArchive(new MemoryStream(site.GetBytes("/CMSSystem.aspx?cm_action=xmlfeed&template=ProductsRss&zipped=1&rebuild=1"))))
                using (StreamReader r = new StreamReader(zip.GetEntry("xmlfeed.xml").Open()))
                {
                    // The response bytes are read as a zip archive. GetEntry gives null when no
                    // entry is named xmlfeed.xml, and Open then throws.
                    XDocument rss = XDocument.Parse(r.ReadToEnd());
                    Assert.Contains(rss.Root.Element("channel").Elements("item"), i => (string)i.Element("title") == "Horské kolo Bystřina");
                }
            }
        }

        [Fact]
        public void GetFile_SendsAFileOfTheSite()
        {
            using (Browser site = new Browser())
            {
                // %23 is an encoded '#', so the text after it stays inside the src value instead
                // of being cut off as a URL fragment.
                Assert.Contains("Skládací deštník Mini (DST-01): 390 Kč", site.Get("/CMSSystem.aspx?cm_action=getfile&src=/files/soubory/cenik.txt%23cenik.txt"));
                Assert.Equal(HttpStatusCode.OK, site.Status);
                Assert.DoesNotContain("ConnectionString", site.Get("/CMSSystem.aspx?cm_action=getfile&src=/web.config")); // only the files of UploadDir
            }
        }

        [Fact]
        public void DebugInfo_ShowsTheSessionToAnEditorOnly()
        {
            using (Browser site = new Browser())
            {
                // The same Browser keeps its session, so the anonymous request and the one after
                // LogIn differ only in the login.
                Assert.DoesNotContain("<h3>Session</h3>", site.Get("/CMSSystem.aspx?cm_action=debug"));
                site.LogIn("admin", "admin");
                Assert.Contains("<h3>Session</h3>", site.Get("/CMSSystem.aspx?cm_action=debug"));
            }
        }

        [Fact]
        public void PagesScripts_AreServedFromTheSharedFolder()
        {
            using (Browser site = new Browser())
            {
                // Groups[1] is empty when no script tag matches, and the Equal below then fails.
                string script = Regex.Match(site.Get("/cz/uvod.html"), "<script src=\"(/js/jquery/min/all-min[^\"]*)\"").Groups[1].Value;
                Assert.Equal("/js/jquery/min/all-min-1.7.2.js", script);
                Assert.Contains("jQuery", site.Get(script));
                Assert.Equal(HttpStatusCode.OK, site.Status);
            }
        }
    }
}
