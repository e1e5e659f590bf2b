/*
 * Each test loads a site page through a Browser, and the page calls an outside server. The test
 * checks either the HTML the page renders or the record that server kept, read with
 * Servers.Records and picked out by one field.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>
    /// The remote helpers as the site's pages call them: the scheduler service (CMSServiceProxy),
    /// the WebProjects lists, a web service called by its WSDL (DynamicWebService) and the Heureka review.
    /// </summary>
    public class RemoteTests
    {
        [Fact]
        public void Scheduler_RunsTheAskedPage()
        {
            using (Browser site = new Browser())
            {
                // The page gets the path to run in the adresa field, and the kept run's Url is
                // that path on Browser.Root.
                site.Post("/content/cz/planovac.aspx", new Dictionary<string, string> { { "adresa", "/cz/o-nas.html" } });
                Assert.Equal(HttpStatusCode.OK, site.Status);
                // Single fails the test unless exactly one kept run has that Url.
                Kept run = Servers.Records("scheduler").Single(r => r["Url"] == Browser.Root + "/cz/o-nas.html");
                Assert.Equal("200", run["Status"]);
                // Carriage returns are removed so that the match holds for either line ending.
                Assert.Contains("<title>\n\tO nás\n</title>", run.Body.Replace("\r", "")); // logInfo: the beginning of the page it got
            }
        }

        [Fact]
        public void GlobalList_ShowsTheServiceTable()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/content/cz/seznamy.aspx?seznam=Currencies");
                Assert.Equal(HttpStatusCode.OK, site.Status);
                Assert.Contains("<th scope=\"col\">Code</th><th scope=\"col\">Name</th><th scope=\"col\">Number</th>", html);
                // &#225; is the HTML entity for á, as the table renders the currency's name.
                Assert.Contains("<td>CZK</td><td>Koruna česk&#225;</td><td>203</td>", html);
                Assert.Contains("<td>EUR</td><td>Euro</td><td>978</td>", html);
            }
        }

        [Fact]
        public void DynamicWebService_CallsTheSitesCodeCompletion()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/content/cz/naseptavac.aspx?hledat=LED");
                Assert.Contains("<p class=\"navrhy\">LED-100 - Konvice Ledňáček; LED-200 - Kávovar Ledovec</p>", html);
            }
        }

        [Fact]
        public void ThankYouPage_AsksHeurekaForTheReview()
        {
            using (Browser site = new Browser())
            {
                site.Get("/content/cz/dekujeme.aspx?objednavka=8020");
                Assert.Equal(HttpStatusCode.OK, site.Status);
                // The kept review is found by the order's number, not by the id 8020 the page was
                // given.
                Kept review = Servers.Records("heureka").Single(r => r["OrderId"] == "2024-0815");
                Assert.Equal("jana@stormcms.test", review["Email"]);
                Assert.Equal("8021,8012", review["Items"]); // the line without a variant, the variant
            }
        }
    }
}
