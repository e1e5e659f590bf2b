/*
 * Checks what the seeded pages render: article lists with paging and details, the menu, tree,
 * breadcrumb and site map, the language switch, template actions, NVelocity templates and panels,
 * plus Anthem callbacks. Most tests match fixed HTML fragments. Where a link or control name is
 * rendered by the page, they pull it out with find and, for links, turn it into a site path with
 * path before requesting it. The panel test logs in as the editor and reorders the panels that
 * Panels_ShowTheirObjectsThroughTheirTemplates also reads, then moves them back to the seed order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>Templates, content blocks and navigation on the seeded pages.</summary>
    public class ContentTests
    {
        /// <summary>
        /// Fails the test, naming the pattern, when nothing matches. Otherwise it returns the first
        /// capture group HTML-decoded, so every pattern passed in needs exactly that group.
        /// </summary>
        static string find(string html, string pattern)
        {
            Match m = Regex.Match(html, pattern);
            Assert.True(m.Success, "not found: " + pattern);
            return WebUtility.HtmlDecode(m.Groups[1].Value);
        }

        /// <summary>
        /// Resolves a link against the site root as a browser would and keeps only path and query,
        /// because Browser.Get prefixes Root itself. An absolute link on the site's host is cut to
        /// its path; one starting with / comes back unchanged.
        /// </summary>
        static string path(string url)
        {
            return new Uri(new Uri(Browser.Root), url).PathAndQuery;
        }

        [Fact]
        public void ArticleList_PagesAndOpensADetail()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/cz/aktuality.html");
                Assert.Contains("<h2><a href=\"?articleId=1105\">Letní provoz</a></h2>", html);
                Assert.Contains("<p class=\"article-date\">18.5.2024</p>", html);
                Assert.DoesNotContain("Nový web", html);
                Assert.DoesNotContain("Připravovaný článek", html); // hidden

                // The pager renders the link to page 2 with class page-0. Following it shows the
                // older article and drops the first page's one.
                html = site.Get(path(find(html, "<a class=\"page-0\" href=\"([^\"]*)\">2</a>")));
                Assert.Contains("Nový web", html);
                Assert.DoesNotContain("Letní provoz", html);

                // The detail link is relative (?articleId=...), so it is appended to the list's
                // own path.
                html = site.Get("/cz/aktuality.html" + find(html, "<a href=\"(\\?articleId=\\d+)\">Otevírací doba</a>"));
                Assert.Contains("<h1>Otevírací doba</h1>", html);
                Assert.Contains("<p>Od března otevíráme v 9 hodin.</p>", html);
                Assert.DoesNotContain("Připravovaný článek", site.Get("/cz/aktuality.html?articleId=1104")); // nor the hidden one's detail
            }
        }

        [Fact]
        public void Menu_MarksTheCurrentPageAndItsParent()
        {
            using (Browser site = new Browser())
            {
                // Selected items carry a trailing space inside the class attribute, which the
                // fragment must include to match.
                const string selected = "<li class=\"menu-item menu-item-selected \"><a href=\"/content/cz/";
                Assert.Contains(selected + "uvod.html\">Úvod</a>", site.Get("/cz/uvod.html"));
                // index.html marks the same item as uvod.html.
                Assert.Contains(selected + "uvod.html\">Úvod</a>", site.Get("/cz/index.html"));
                // A page addressed by id through content.aspx still marks its own item and leaves
                // Úvod unmarked.
                string html = site.Get("/content/cz/content.aspx?id=21");
                Assert.Contains(selected + "o-nas.html\">O nás</a>", html);
                Assert.Contains("<li class=\"menu-item\"><a href=\"/content/cz/uvod.html\">Úvod</a>", html);
                // On the child page, both the item and its parent are marked.
                html = site.Get("/cz/kontakt.html");
                Assert.Contains(selected + "o-nas.html\">O nás</a>", html);
                Assert.Contains(selected + "kontakt.html\">Kontakt</a>", html);
            }
        }

        [Fact]
        public void Tree_ShowsItsLevels_AndTheLevelDropDownAnswersItsCallback()
        {
            using (Browser site = new Browser())
            {
                // treeParent picks the level shown, and each ancestor in the nested list is marked
                // selected, down to the chosen one.
                string html = site.Get("/cz/kategorie.html?treeParent=1203");
                Assert.Matches("<ul class=\"tree\"><li class=\"tree-item tree-item-selected \"><a [^>]*>Knihy</a><ul>"
                    + "<li class=\"tree-item tree-item-selected \"><a [^>]*>Romány</a><ul><li class=\"tree-item\"><a [^>]*>Historické romány", html);
                // the list of the selected level, with the way up
                Assert.Matches("<li class=\"tree-item tree-item-parent \"><a href=\"[^\"]*treeParent=1201\">..</a>", html);

                // The drop-down's name and its hidden levels field are rendered names, so both are
                // read from the page.
                html = site.Get("/cz/kategorie.html");
                string list = find(html, "<select name=\"([^\"]+)\"");
                string levels = find(html, "name=\"([^\"]+_levels)\"");
                // The Anthem callback replays the drop-down's change, posting the view state and
                // the levels value as rendered with the list set to 1201. The reply's controls
                // object holds each re-rendered control's HTML as a property value, and these are
                // joined and decoded before matching.
                string reply = site.Post("/cz/kategorie.html", new Dictionary<string, string> {
                    { "__VIEWSTATE", find(html, "id=\"__VIEWSTATE\" value=\"([^\"]*)\"") },
                    { "Anthem_CallBack", "true" }, { "__EVENTTARGET", list }, { "__EVENTARGUMENT", "" },
                    { list, "1201" }, { levels, find(html, "name=\"[^\"]+_levels\" value=\"([^\"]*)\"") } });
                // the updated drop-downs: the chosen level and a new one with its children
                string updated = WebUtility.HtmlDecode(string.Concat(((JObject)JObject.Parse(reply)["controls"]).PropertyValues()));
                Assert.Contains("<option selected=\"selected\" value=\"1201\">Knihy</option>", updated);
                Assert.Matches("<option selected=\"selected\" value=\"-1\">-- vyberte --</option>\\s*"
                    + "<option value=\"1204\">Poezie</option>\\s*<option value=\"1203\">Romány</option>", updated);
                // The levels value lists the chosen level and -1 for the new, unchosen one, each
                // followed by a semicolon.
                Assert.Contains("value=\"1201;-1;\"", updated);
            }
        }

        [Fact]
        public void Breadcrumb_AndSiteMap_ListThePathAndThePages()
        {
            using (Browser site = new Browser())
            {
                Assert.Contains("<div class=\"navigation\"><span class=\"navigation-item\"><a href=\"/cz/o-nas.html\">O nás</a></span>"
                    + "<span class=\"navigation-item\"><a href=\"/cz/kontakt.html\">Kontakt</a></span></div>", site.Get("/cz/kontakt.html"));
                // On a tree level, the breadcrumb continues past the page with each category down
                // to the selected one.
                Assert.Matches("<a href=\"/cz/kategorie.html\">Kategorie</a></span><span class=\"navigation-item\"><a [^>]*>Knihy</a></span>"
                    + "<span class=\"navigation-item\"><a [^>]*>Romány</a></span></div>", site.Get("/cz/kategorie.html?treeParent=1203"));

                string html = site.Get("/cz/mapa-webu.html");
                // Pages without children render an empty nested list.
                Assert.Contains("/content/cz/kontakt.html\">Kontakt</a><ul></ul></li>", html);
                Assert.Contains("/content/cz/uvod.html\">Úvod</a><ul></ul></li>", html);
                // the categories hang under their page
                Assert.Matches("/content/cz/kategorie.html\">Kategorie</a><ul>(<li>.*?</li>)?<li><a href=\"[^\"]*/cz/kategorie.html\\?treeParent=1201\">Knihy</a><ul>"
                    + "<li><a href=\"[^\"]*treeParent=1203\">Romány</a>", html);
            }
        }

        [Fact]
        public void LanguageSwitch_ShowsTheOtherLanguagesTexts()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/cz/uvod.html");
                Assert.Contains("© StormCMS, všechna práva vyhrazena", html);
                // The en link comes from the language switch. On the page it opens, the heading,
                // menu and footer are in the other language.
                html = site.Get(path(find(html, "<li class=\"language\"><a href=\"([^\"]*)\">en</a>")));
                Assert.Contains("<h1>Welcome</h1>", html);
                Assert.Contains("<p>The home page of the site.</p>", html);
                Assert.Contains("<a href=\"/content/en/o-nas.html\">About us</a>", html);
                Assert.Contains("© StormCMS, all rights reserved", html);
            }
        }

        [Fact]
        public void TemplateActions_AreEvaluated()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/cz/sablony.html");
                // Values that depend on the run are built from Root and the current year.
                Assert.Contains("Kořen webu: " + Browser.Root + "/</p>", html);
                Assert.Contains("Rok: " + DateTime.Now.Year + "</p>", html);
                Assert.Contains("Šest krát sedm: 42</p>", html);
                Assert.Contains("Provozovatel: StormCMS s.r.o.</p>", html);
                Assert.Contains("<p class=\"dict\">Vítejte na našem webu</p>", html);
                // An unknown dictionary phrase is shown as its name after a #.
                Assert.Contains("<p class=\"dict-unknown\">#NeznamaFraze</p>", html);
                Assert.Contains("<p class=\"signature\">Redakce webu</p>", html);
                Assert.Contains("2*(3+4) = 14</p>", html);
                // The > produced by the condition is HTML-encoded in the output.
                Assert.Contains("5 &gt; 3: ano</p>", html);
                Assert.Contains("<p class=\"format\">Vítejte na našem webu (cz)</p>", html);
                Assert.Contains("<div class=\"page-preview\"><h2>O nás</h2><p>Kdo jsme a co děláme.</p></div>", html);
            }
        }

        [Fact]
        public void NVelocityTemplates_ShowObjectsListsAndConditions()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/cz/nvelocity.html");
                Assert.Contains("<h2>Úvod</h2>", html);
                Assert.Contains("<li>1. Úvod (úvodní strana)</li>", html);
                Assert.Contains("<li>2. O nás</li>", html);
                Assert.Contains("<li>8. Panely</li>", html);
                // An unknown NVelocity reference is left in the output as written.
                Assert.Contains("<p class=\"nv-unknown\">$neznamy.udaj</p>", html);
                Assert.Contains("<p>Stránka „O nás“ je v menu na pozici 2.</p>", html);
                Assert.Contains("<li><a href=\"?articleId=1101\">Nový web</a></li>", html);
                // The article link in the template opens its detail on the same page.
                Assert.Contains("<div class=\"nv-article-detail\"><h2>Nový web</h2>", site.Get("/cz/nvelocity.html?articleId=1101"));
            }
        }

        [Fact]
        public void Panels_ShowTheirObjectsThroughTheirTemplates()
        {
            using (Browser site = new Browser())
            {
                // The two panels must appear in this order, each rendered through its panel
                // template.
                Assert.Matches("<div class=\"unibox\"><div class=\"panel-text\"><h3>Otevírací doba</h3><p>Po–Pá 9–17 h</p></div></div>\\s*"
                    + "<div class=\"unibox\"><div class=\"panel-text\"><h3>Kde nás najdete</h3>", site.Get("/cz/panely.html"));
            }
        }

        [Fact]
        public void AnthemPageMethod_ReturnsTheFormattedObject()
        {
            using (Browser site = new Browser())
            {
                // A page-method callback needs only these three fields. Anthem_Args is a JSON
                // array of the method's arguments: a definition name, an id and a template.
                string reply = site.Post("/cz/sablony.html", new Dictionary<string, string> {
                    { "Anthem_CallBack", "true" }, { "Anthem_Method", "Ajax_GetFormatedObject" },
                    { "Anthem_Args", "[\"WM01_Menu\",21,\"nahled.html\"]" } });
                JObject json = JObject.Parse(reply);
                // On success, error is JSON null and value holds the rendered HTML.
                Assert.Equal(JTokenType.Null, json["error"].Type);
                Assert.Contains("<div class=\"page-preview\"><h2>O nás</h2><p>Kdo jsme a co děláme.</p></div>", json["value"].ToString());
            }
        }

        [Fact]
        public void SearchResult_OpensAPageWithoutItsUrl()
        {
            using (Browser site = new Browser())
            {
                string link = find(site.Get("/content/cz/hledani.aspx?searchstring=najdete"), "<a href=\"([^\"]+)\">\\d+\\. Kde nás najdete</a>");
                // The result link is resolved against the search page's own address, as a browser
                // would do, so a relative href still leads to the page.
                Assert.Contains("<p>Náměstí 1, Praha</p>", site.Get(new Uri(new Uri(Browser.Root + "/content/cz/hledani.aspx"), link).PathAndQuery));
            }
        }

        [Fact]
        public void Panel_MovesUpAndDownAsShown()
        {
            using (Browser site = new Browser())
            {
                site.LogIn("admin", "admin");
                // The panels control's postback target is read from its addbox_0 call, and the
                // same target then receives the move arguments.
                string html = site.Get("/cz/panely.html"), target = find(html, "__doPostBack\\(\"([^\"]+panels)\",\"addbox_0\"\\)");
                // The two move arguments differ in case (moveUpbox_, moveDownBox_); both are
                // posted exactly as written.
                site.Post("/cz/panely.html", Browser.PostBack(html, target, "moveUpbox_1032"));
                // Whitespace is collapsed first because . does not match a newline here, so the
                // order check can span line breaks.
                Assert.Matches("Kde nás najdete</h3>.*Otevírací doba</h3>", Regex.Replace(site.Get("/cz/panely.html"), "\\s+", " "));
                // A freshly fetched page supplies current view state for the move back, which
                // restores the order the other panel test expects.
                site.Post("/cz/panely.html", Browser.PostBack(site.Get("/cz/panely.html"), target, "moveDownBox_1032"));
                Assert.Matches("Otevírací doba</h3>.*Kde nás najdete</h3>", Regex.Replace(site.Get("/cz/panely.html"), "\\s+", " "));
            }
        }
    }
}
