/*
 * Tests the site's modules on one page through a Browser, as a visitor would. It reads the page,
 * posts the forms and postbacks its HTML carries, and checks the rendered HTML, counts in the
 * site's database and mails taken from Servers. Counts are compared with what the page showed
 * before the action, not with fixed numbers, so earlier votes and visits don't matter. A 302 Found
 * after a post marks an accepted form, while a 200 OK means the page came back with the form
 * again.
 */
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>The poll, discussion, newsletter, visit counter and RSS reader of content/cz/moduly.aspx.</summary>
    public class ModulesTests
    {
        const string page = "/content/cz/moduly.aspx";

        static int Votes(string html, string answer)
        {
            // Takes the number in the count span right after the answer's link text. If no such
            // link is found, Groups[1].Value is empty and int.Parse throws, which fails the test.
            return int.Parse(Regex.Match(html, ">" + answer + "</a> <span class=\"inquiry-count\">(\\d+)</span>").Groups[1].Value);
        }

        [Fact]
        public void Poll_CountsAVisitorsVoteOnce()
        {
            using (Browser visitor = new Browser())
            {
                string html = visitor.Get(page);
                int yes = Votes(html, "Ano");
                Assert.Contains("onclick=\"__doPostBack('inquiry','DoClick_5030_0');return false;\">Ano</a>", html);
                // The postback carries the same event target and argument as the link's onclick
                // checked above.
                visitor.Post(page, Browser.PostBack(html, "inquiry", "DoClick_5030_0"));
                Assert.Equal(HttpStatusCode.Found, visitor.Status);
                html = visitor.Get(page);
                Assert.Equal(yes + 1, Votes(html, "Ano"));

                // The same Browser posts again, so the site sees the same visitor and must not
                // count the vote.
                html = visitor.Post(page, Browser.PostBack(html, "inquiry", "DoClick_5030_0")); // the same visitor again
                Assert.Equal(yes + 1, Votes(html, "Ano"));
                Assert.Equal(yes + 1, Votes(visitor.Get(page), "Ano"));
            }
        }

        [Fact]
        public void Discussion_SavesACommentAndAReplyAndMailsThem()
        {
            using (Browser visitor = new Browser())
            {
                string html = visitor.Get(page);
                Thread.Sleep(3200); // the form's anti-spam time
                visitor.Post(page, Browser.PostBack(html, "discussion", "save", "discussion$Edit_Name", "Petr", "discussion$Edit_Email", "petr@example.com",
                    "discussion$Edit_Title", "Otevírací doba", "discussion$Edit_Text", "Máte otevřeno i v sobotu?"));
                Assert.Equal(HttpStatusCode.Found, visitor.Status);
                // Group 1 captures the comment's id from its reply link, which writes the id into
                // the form's parent field.
                Match comment = Regex.Match(visitor.Get(page), "<h4>Otevírací doba</h4>\\s*<p>Petr, [^<]+</p>\\s*<div class=\"discussion-text\">Máte otevřeno i v sobotu\\?</div>\\s*"
                    + "<a href=\"#discussion-form\" onclick=\"document.querySelector\\('.discussion-parent'\\).value='(\\d+)';\">");
                Assert.True(comment.Success);
                // WaitForMail polls the mail folder for up to 60 seconds, so a mail sent after the
                // redirect is still found.
                Mail mail = Servers.WaitForMail(m => m.Subject == "Nový komentář: Otevírací doba");
                Assert.Equal("redakce@stormcms.test", mail.EnvelopeTo);
                Assert.Equal("Petr napsal(a): Máte otevřeno i v sobotu?", mail.Body);

                // The reply reuses the form state of the first page load and adds the parent id,
                // so the site treats it as an answer to the comment.
                visitor.Post(page, Browser.PostBack(html, "discussion", "save", "discussion$Edit_WM26_parent", comment.Groups[1].Value, "discussion$Edit_Name", "Redakce",
                    "discussion$Edit_Title", "Re: Otevírací doba", "discussion$Edit_Text", "Ano, do poledne."));
                Assert.Equal(HttpStatusCode.Found, visitor.Status);
                // [^/]* stops at the comment's reply link, so the reply's item must follow its
                // parent's text directly.
                Assert.Matches("<div class=\"discussion-text\">Máte otevřeno i v sobotu\\?</div>[^/]*</a>\\s*<div[^>]*class=\"discussion-item\">\\s*<h4>Re: Otevírací doba</h4>", visitor.Get(page));
                // The answer mail goes to the address that the first comment gave.
                mail = Servers.WaitForMail(m => m.EnvelopeTo == "petr@example.com");
                Assert.Equal("Odpověď na váš komentář", mail.Subject);
                Assert.Equal("Na váš komentář odpověděl(a) Redakce: Ano, do poledne.", mail.Body);
            }
        }

        [Fact]
        public void Newsletter_StoresAnAddressAndNotAnEmptyOne()
        {
            using (Browser visitor = new Browser())
            {
                string html = visitor.Get(page);
                Thread.Sleep(3200); // the form's anti-spam time
                // An empty address must be refused: there is no redirect and no WM16_Contact row
                // for the module key novinky.
                visitor.Post(page, Browser.PostBack(html, "newsletter", "save", "newsletter$Edit_Email", ""));
                Assert.Equal(HttpStatusCode.OK, visitor.Status);
                Assert.Equal(0, BannerTests.SiteCount("SELECT COUNT(*) FROM WM16_Contact WHERE WM16_ModuleKey = 'novinky'"));

                // The same form state is posted again with an address, and this stores one enabled
                // row.
                visitor.Post(page, Browser.PostBack(html, "newsletter", "save", "newsletter$Edit_Email", "jana@example.com"));
                Assert.Equal(HttpStatusCode.Found, visitor.Status);
                Assert.Equal(1, BannerTests.SiteCount("SELECT COUNT(*) FROM WM16_Contact WHERE WM16_Email = 'jana@example.com' AND WM16_Enabled = 1 AND WM16_ModuleKey = 'novinky'"));
            }
        }

        [Fact]
        public void RssReader_ShowsTheFeedsItemsWithTheirDates()
        {
            using (Browser visitor = new Browser())
            {
                // the page's script loads the feed (the stand-in's /rss.xml) by the control's callback; the page shows 2 items
                Dictionary<string, object> reply = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
                    visitor.Post(page, Browser.Form("", "Anthem_CallBack", "true", "Anthem_Control", "rss", "Anthem_Method", "RssAjax", "Anthem_Args", "[]")));
                // The markup arrives HTML-encoded, so it is decoded before matching.
                string html = WebUtility.HtmlDecode((string)((Dictionary<string, object>)reply["controls"])["rss_ctl00"]);
                Assert.Contains("<div class=\"rss-item\"><a href=\"http://www.stormcms.test/novinky/destniky\">Nová kolekce deštníků</a> <span class=\"rss-date\">3. 5. 2024</span>", html);
                Assert.Contains(">Otevírací doba o svátcích</a> <span class=\"rss-date\">28. 4. 2024</span>", html);
                Assert.DoesNotContain("Doprava zdarma", html);
            }
        }

        [Fact]
        public void VisitCounter_GrowsWithEachNewVisitor()
        {
            // Each Visits call opens a new Browser, which is a new visitor. The initializers run
            // left to right, so before is read first.
            int[] before = Visits(), after = Visits();
            Assert.True(after[0] > before[0]);
            Assert.True(after[1] > before[1]); // visits of the last day
        }

        static int[] Visits()
        {
            using (Browser visitor = new Browser())
            {
                // Group 1 is the total count and group 2 the count of today.
                Match m = Regex.Match(visitor.Get(page), "<span class=\"visits\">(\\d+)</span> \\(dnes <span class=\"visits-today\">(\\d+)</span>\\)");
                return new[] { int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value) };
            }
        }
    }
}
