/*
 * Checks banner and tag-cloud clicks by comparing what the site shows, and where it redirects,
 * with counters read straight from the site's database through SiteCount. Each test reads its
 * counter before the click and again after, so the check holds however many clicks earlier runs
 * have left.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using DynamicObjects;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>Banners of running campaigns and the tag cloud, with their clicks counted (content/cz/reklama.aspx).</summary>
    public class BannerTests
    {
        /// <summary>The first cell of a query on the test site's database.</summary>
        internal static int SiteCount(string sql)
        {
            // Reuses the shared PostgreSQL connection string with its database name swapped for
            // the site's. The query must return at least one row, and its first cell is converted
            // to int.
            return Convert.ToInt32(new PGSqlDataBinder(Databases.PostgreSql.Replace("Database=stormtest", "Database=stormsitetest")).GetRawSql(sql).Rows[0][0]);
        }

        [Fact]
        public void Banner_OfARunningCampaign_ShowsAndItsClickIsCountedAndRedirected()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/content/cz/reklama.aspx");
                // The banner links to the click-counting action, not straight to its target.
                Assert.Contains("<a href=\"/CMSSystem.aspx?cm_action=banner&amp;id=5010\"><img src=\"" + Browser.Root + "/files/banner-jaro.png\"", html);
                Assert.DoesNotContain("id=5011", html); // its campaign has ended

                // The click count and the credit read before the click are the baseline for the
                // checks below.
                int clicks = SiteCount("SELECT COUNT(*) FROM WM23_BannerClicks WHERE WM23_WM22_id = 5010");
                int credit = SiteCount("SELECT WM21_Credit FROM WM21_Campaign WHERE WM21_id = 5001");
                site.Get("/CMSSystem.aspx?cm_action=banner&id=5010");
                Assert.Equal(HttpStatusCode.Found, site.Status);
                Assert.Equal("http://www.example.com/jaro", site.Location);
                Assert.Equal(clicks + 1, SiteCount("SELECT COUNT(*) FROM WM23_BannerClicks WHERE WM23_WM22_id = 5010 AND WM23_WM21_id = 5001"));
                // For example, with no earlier click today and a credit of 100, the click leaves
                // 99; if clicks was already 3, the credit stays at 100.
                Assert.Equal(clicks == 0 ? credit - 1 : credit, SiteCount("SELECT WM21_Credit FROM WM21_Campaign WHERE WM21_id = 5001")); // pay per click: once a day per address
            }
        }

        [Fact]
        public void CloudLink_CountsTheClickAndRedirects()
        {
            using (Browser site = new Browser())
            {
                // The font size is left open in the pattern. The captured href is still
                // HTML-encoded.
                Match link = Regex.Match(site.Get("/content/cz/reklama.aspx"), "<a class=\"cloud-item\" href=\"(/CMSSystem.aspx\\?cm_action=cloud&amp;id=5022)\" style=\"font-size:\\d+px\">Stromy</a>");
                Assert.True(link.Success);
                int clicks = SiteCount("SELECT WM20_Clicks FROM WM20_Cloud WHERE WM20_id = 5022");
                // The href is decoded (&amp; to &) before it is requested.
                site.Get(WebUtility.HtmlDecode(link.Groups[1].Value));
                // The cloud item redirects to its page, and its click column goes up by one.
                Assert.Equal("/cz/uvod.html", site.Location);
                Assert.Equal(clicks + 1, SiteCount("SELECT WM20_Clicks FROM WM20_Cloud WHERE WM20_id = 5022"));
            }
        }
    }
}
