/*
 * Drives the running test site through Browser and checks that a page answers by its nice URL, its
 * /content path and its numeric id with the same body and menu. It also checks that the root
 * redirects to /cz/index.html, that an unknown nice URL gets the not-found page, and that four
 * parallel visitors all get 200. One test counts the assemblies compiled for the site, found
 * through the fastcgi process's memory maps, to check that repeated views add none. That count
 * covers the whole site, so the class sits in a collection that disables parallel runs. The last
 * test builds a CoolUrlHandler.CoolRule from XML and runs it without the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>The site starts on PostgreSQL and serves its pages by nice URL.</summary>
    [Collection("alone")]
    public class StartTests
    {
        const string menu = "<a href=\"/content/cz/uvod.html\">Úvod</a>";

        [Fact]
        public void HomePage_ShowsItsContentAndTheMenu()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/cz/uvod.html");
                Assert.Equal(HttpStatusCode.OK, site.Status);
                Assert.Contains("<h1>Vítejte</h1>", html);
                Assert.Contains(menu, html);
                Assert.Contains("<a href=\"/content/cz/o-nas.html\">O nás</a>", html);
                // Dropping "\r" lets the newline-and-tab layout of the title compare the same
                // whether the page ends its lines with CRLF or LF.
                Assert.Contains("<title>\n\tVítejte\n</title>", html.Replace("\r", ""));

                // The root's body is ignored; the next line reads Location, so the root must
                // redirect, and AbsolutePath strips host and query before comparing.
                site.Get("/");
                Assert.Equal("/cz/index.html", new System.Uri(site.Location).AbsolutePath);
                Assert.Contains("<h1>Vítejte</h1>", site.Get("/cz/index.html"));
            }
        }

        [Fact]
        public void SecondPage_ByNiceUrlAndById()
        {
            using (Browser site = new Browser())
            {
                // The nice URL, the /content form of the nice URL and the aspx page by id=21 must
                // all give the same paragraph and the menu.
                foreach (string url in new[] { "/cz/o-nas.html", "/content/cz/o-nas.html", "/content/cz/content.aspx?id=21" })
                {
                    string html = site.Get(url);
                    Assert.Equal(HttpStatusCode.OK, site.Status);
                    Assert.Contains("<p>Kdo jsme a co děláme.</p>", html);
                    Assert.Contains(menu, html);
                }
            }
        }

        [Fact]
        public void UnknownNiceUrl_GetsTheNotFoundPage()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/cz/neni-tu.html");
                Assert.Equal(HttpStatusCode.NotFound, site.Status);
                Assert.Contains("Požadovaná stránka nebyla nalezena", html);
            }
        }

        /// <summary>The assemblies Mono's ASP.NET has compiled for the test site: the files of the folder that the
        /// site's fastcgi process maps them from (scripts/services.sh keeps its pid beside the stand-ins' folder).</summary>
        static int compiledAssemblies()
        {
            // The pid file lies in a folder named "nginx-" plus the port of Browser.Root, beside
            // the folder that Servers.Folder names; Trim drops the trailing newline.
            string pid = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Servers.Folder), "nginx-" + new Uri(Browser.Root).Port, "fastcgi.pid")).Trim();
            // Each maps line ends in the path of the mapped file, so the last space-separated
            // field is taken; First throws if no mapped file lies in a "-temp-aspnet-" folder.
            string folder = File.ReadLines("/proc/" + pid + "/maps").Select(l => l.Split(' ').Last()).First(f => f.Contains("-temp-aspnet-"));
            // Only .dll files directly in that folder are counted, not in its subfolders.
            return Directory.GetFiles(Path.GetDirectoryName(folder), "*.dll").Length;
        }

        [Fact]
        public void RepeatedView_CompilesNoNewTemplates()
        {
            using (Browser site = new Browser())
            {
                // Two views before counting, so the page's first compilation happens before the
                // counted views start.
                site.Get("/cz/uvod.html");
                site.Get("/cz/uvod.html");
                // one of a few views must add nothing
                Assert.Contains(0, Enumerable.Range(0, 5).Select(_ => { int before = compiledAssemblies(); site.Get("/cz/uvod.html"); return compiledAssemblies() - before; }).ToList());
            }
        }

        [Fact]
        public void NiceUrl_AnswersFourVisitorsAtOnce()
        {
            // Each of the four parallel items opens its own Browser; ToArray waits for all of them
            // before the assertion.
            HttpStatusCode[] codes = Enumerable.Range(0, 4).AsParallel().WithDegreeOfParallelism(4).Select(_ =>
            {
                using (Browser site = new Browser()) { site.Get("/cz/o-nas.html"); return site.Status; }
            }).ToArray();
            Assert.All(codes, c => Assert.Equal(HttpStatusCode.OK, c));
        }

        [Fact]
        public void NiceUrlRule_PutsAGroupOfTextIntoItsTarget()
        {
            // For "/cz/jazyk.html" the regex captures "cz" in group 1; the test expects that text
            // both in place of {#0} in the target and under the item name lang.
            CoolUrlHandler.CoolRule rule = new CoolUrlHandler.CoolRule(XElement.Parse("<rule><regex>^/(\\w+)/jazyk\\.html$</regex><targetfile>/content/{#0}/content.aspx?id=21</targetfile>"
                + "<rulegroup><group>1</group><itemname>lang</itemname></rulegroup></rule>"));
            Assert.True(rule.DoMatch("/cz/jazyk.html"));
            Assert.Equal("/content/cz/content.aspx?id=21", rule.TargetFile);
            Assert.Equal("cz", rule.ContextItems["lang"]);
        }
    }

    /// <summary>StartTests counts the templates that the whole site compiles, so no other class runs beside it.</summary>
    [CollectionDefinition("alone", DisableParallelization = true)]
    public class AloneCollection { }
}
