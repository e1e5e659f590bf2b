/*
 * Requests the statistics page for May 2024 and checks four things in the HTML: the AWStats output
 * is wrapped in a div, the month's figures are shown, navigation links point back to stats.aspx,
 * and icon paths are rewritten to the site's admin folder.
 */
using System.Net;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>Stats.aspx shows the site's AWStats page, fetched from the AWStats stand-in.</summary>
    public class StatsTests
    {
        [Fact]
        public void StatsPage_ShowsTheAskedMonthWithLinksBackToItself()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/Stats.aspx?month=05&year=2024");
                Assert.Equal(HttpStatusCode.OK, site.Status);
                Assert.Contains("<div class=\"awstats\"><body>", html);
                Assert.Contains("<td class=\"visits\">1342</td>", html); // the stand-in's figures for config 127.0.0.1, 05/2024
                // The previous-month link keeps the config, switches to month 04, and is
                // HTML-escaped with &amp;.
                Assert.Contains("<a href=\"stats.aspx?config=127.0.0.1&amp;month=04&amp;year=2024&amp;framename=mainright\" >", html);
                Assert.Contains("src=\"/admin/awstats/icon/other/awstats_logo6.png\"", html);
            }
        }
    }
}
