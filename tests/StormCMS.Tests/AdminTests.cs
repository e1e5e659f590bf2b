/*
 * Drives the administration through the Browser client and checks the HTML that comes back. The
 * helpers scrape ASP.NET WebForms pages with regular expressions: Link finds addresses, Fields
 * rebuilds the form a browser would post, and Name and Button find the prefixed field and button
 * names. Grant, Menu and PetrsOrders chain those helpers into multi-step postbacks. Each test logs
 * in, follows the menu, posts forms and then asserts on redirects or on the rows of the following
 * page. The tests share the seeded database and change it: they edit order 6005, add and delete an
 * article, grant rights and copy an article.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>
    /// The administration as the editor admin uses it: DSystem.aspx (menu, lists, details, rights),
    /// the edit menus of the site's pages, Admin.aspx and AgmoTest.aspx. The seed holds the orders 2025-6001
    /// to 2025-6012 of Petr Svoboda.
    /// </summary>
    public class AdminTests
    {
        /// <summary>
        /// Returns a new Browser already logged in as the editor admin; each caller disposes it
        /// with using.
        /// </summary>
        static Browser Editor()
        {
            Browser site = new Browser();
            site.LogIn("admin", "admin");
            return site;
        }

        /// <summary>The address of a link of the page, found by its text.</summary>
        internal static string Link(string html, string text)
        {
            // The link text is escaped, so markup such as the div of a new-record icon is matched
            // literally. Other attributes may sit between href and the closing '>', but the text
            // must run up to the next '<'.
            Match m = Regex.Match(html, "href=\"([^\"]+)\"[^>]*>" + Regex.Escape(text) + "<");
            // If no such link exists, the test fails with the missing text in the message.
            Assert.True(m.Success, "no link " + text);
            string url = WebUtility.HtmlDecode(m.Groups[1].Value);
            return url.StartsWith("http") ? new Uri(url).PathAndQuery : "/" + url.TrimStart('/');
        }

        static string Attr(string tag, string name)
        {
            // The leading space in the pattern means "data-name" is not taken for "name". Null
            // tells an absent attribute apart from an empty one.
            Match m = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        /// <summary>What a browser posts from the page's form (inputs, text areas, chosen options), with the given fields set.</summary>
        internal static Dictionary<string, string> Fields(string html, params string[] fields)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(html, "<input [^>]*>"))
            {
                string name = Attr(m.Value, "name"), type = Attr(m.Value, "type"), value = Attr(m.Value, "value") ?? "";
                // As a browser does, a checkbox or radio only counts when its tag contains
                // "checked" anywhere. Submit buttons are left out because only the pressed one is
                // posted, and file inputs are left out because uploads go through PostFile.
                bool check = type == "checkbox" || type == "radio";
                // An input without a name is skipped. A checked box without a value posts "on",
                // which is the browser default.
                if (name != null && type != "submit" && type != "file" && (!check || m.Value.Contains("checked")))
                    form[name] = check && value == "" ? "on" : value;
            }
            // The first newline after the opening tag is dropped, as HTML parsing drops it. The
            // content is read only up to the first '<', so a text area holding markup is not
            // matched and keeps no entry unless the caller sets it.
            foreach (Match m in Regex.Matches(html, "(<textarea [^>]*>)\r?\n?([^<]*)</textarea>"))
                form[Attr(m.Groups[1].Value, "name")] = WebUtility.HtmlDecode(m.Groups[2].Value);
            foreach (Match m in Regex.Matches(html, "(<select [^>]*>)(.*?)</select>", RegexOptions.Singleline))
            {
                // The selected option is used first. Without one, the first option is used, which
                // a browser submits for a single select. The pattern expects selected="selected"
                // to come before value.
                Match option = Regex.Match(m.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                if (!option.Success) option = Regex.Match(m.Groups[2].Value, "<option value=\"([^\"]*)\"");
                // A select without a name or without any option adds nothing.
                if (Attr(m.Groups[1].Value, "name") != null && option.Success)
                    form[Attr(m.Groups[1].Value, "name")] = WebUtility.HtmlDecode(option.Groups[1].Value);
            }
            // The extra arguments come as name/value pairs and override the scraped values. A
            // trailing name without a value is ignored, so Fields(html, "a", "1", "b") only sets
            // a.
            for (int i = 0; i + 1 < fields.Length; i += 2)
                form[fields[i]] = fields[i + 1];
            return form;
        }

        /// <summary>The name of the form field whose name ends so.</summary>
        internal static string Name(string html, string end)
        {
            // WebForms prefixes field names with container ids, so fields are found by their
            // suffix. The first match in the page wins, and the result is "" when nothing ends
            // that way.
            return Regex.Match(html, "name=\"([^\"]*" + Regex.Escape(end) + ")\"").Groups[1].Value;
        }

        static string Button(string html, string text)
        {
            // This returns the name of the submit button whose value is exactly text, and it
            // relies on name coming before value in the tag. It returns "" if there is no such
            // button.
            return Regex.Match(html, "name=\"([^\"]+)\" value=\"" + text + "\"").Groups[1].Value;
        }

        /// <summary>Gives the visitor jana (user 2000) on the rights page the rights of the check boxes to the target.</summary>
        static void Grant(Browser site, string html, string target, params string[] checks)
        {
            string rights = "/DSystem.aspx?cm_action=rights";
            // The first post acts as the auto-postback of the user list, sending user 2000 and the
            // target object. The page answers with the check boxes for that pair.
            html = site.Post(rights, Fields(html, "__EVENTTARGET", Name(html, "selectUsers"), Name(html, "selectObjects"), target, Name(html, "selectUsers"), "2000"));
            // The second post sets each named check box to "on" and presses save. Boxes that are
            // not named keep the state scraped from the page, so rights already checked stay
            // checked.
            site.Post(rights, Fields(html, checks.SelectMany(c => new[] { Name(html, c), "on" }).Concat(new[] { Button(html, "Uložit změny"), "Uložit změny" }).ToArray()));
        }

        internal static string Menu(Browser site, string item)
        {
            // Menu 100001 is the admin menu page; the address of its item is found by the item's
            // text.
            return Link(site.Get("/DSystem.aspx?cm_action=system&systemMenu=100001"), item);
        }

        /// <summary>The order list filtered on Petr Svoboda's e-mail, so that the orders the other tests place don't page his off.</summary>
        static string PetrsOrders(Browser site, string list)
        {
            string html = site.Get(list);
            // The target of the grid's filter postback is read from the __doPostBack call, whose
            // quotes are encoded as &#39; in the page.
            string target = Regex.Match(html, "__doPostBack\\(&#39;([^&]+)&#39;,&#39;Filter\\$WM07_Email&#39;\\)").Groups[1].Value;
            // The post mimics a change of the e-mail filter box. The event argument names the
            // column, and the field value is a partial address that the grid filters on.
            return site.Post(list, Fields(html, "__EVENTTARGET", target, "__EVENTARGUMENT", "Filter$WM07_Email", Name(html, "filter$WM07_Email"), "petr.svoboda"));
        }

        [Fact]
        public void OrderList_IsFilteredAndPaged()
        {
            using (Browser site = Editor())
            {
                string list = Menu(site, "Objednávky"), html = PetrsOrders(site, list);
                // The target is read again from the filtered page so that the paging postback goes
                // to the same grid.
                string target = Regex.Match(html, "__doPostBack\\(&#39;([^&]+)&#39;,&#39;Filter\\$WM07_Email&#39;\\)").Groups[1].Value;
                // Range(3, 10) reversed gives 12 down to 3, formatted with two digits. So the
                // first page shows ten orders, highest number first.
                Assert.Equal(Enumerable.Range(3, 10).Reverse().Select(n => "2025-60" + n.ToString("00")), Regex.Matches(html, "<td>(2025-60\\d\\d)</td>").Cast<Match>().Select(m => m.Groups[1].Value));
                Assert.Contains("Strana 1 z 2", html);
                // The paging postback with argument Page$1 brings the second page, which holds the
                // two lowest numbers.
                html = site.Post(list, Fields(html, "__EVENTTARGET", target, "__EVENTARGUMENT", "Page$1"));
                Assert.Equal(new[] { "2025-6002", "2025-6001" }, Regex.Matches(html, "<td>(2025-60\\d\\d)</td>").Cast<Match>().Select(m => m.Groups[1].Value));
                Assert.Contains("Strana 2 z 2", html);
            }
        }

        [Fact]
        public void Record_ChangedInItsDetail_ShowsSoInTheList()
        {
            using (Browser site = Editor())
            {
                string list = Menu(site, "Objednávky");
                // The detail link of record 6005 is taken from the filtered list, HTML-decoded and
                // given a leading slash.
                string detail = "/" + WebUtility.HtmlDecode(Regex.Match(PetrsOrders(site, list), "href=\"(DSystem.aspx\\?cm_action=detail&objectname=WM07_Order&id=6005&[^\"]+)\"").Groups[1].Value);
                string html = site.Get(detail);
                Assert.Contains("value=\" 1 210,00 Kč\"", html); // the price as the currency editor shows it
                // Phone and price are posted in the format the currency editor itself shows, and
                // Uložit is posted as the pressed save button.
                site.Post(detail, Fields(html, Name(html, "WM07_Phone"), "777 888 999", Name(html, "WM07_PriceTotal"), "1 500,50 Kč", Name(html, "_Button_save"), "Uložit"));
                // A successful save answers with a redirect (302 Found) rather than showing the
                // form again.
                Assert.Equal(HttpStatusCode.Found, site.Status);
                // The list shows the new phone and the price reformatted with its leading space,
                // which proves the detail's save reached the record.
                Assert.Contains("<td>2025-6005</td><td>Petr Svoboda</td><td>petr.svoboda@stormcms.test</td><td>777 888 999</td><td> 1 500,50 Kč</td>", PetrsOrders(site, list));
            }
        }

        [Fact]
        public void Article_IsCreatedWithItsRequiredTitleOnly_AndDeleted()
        {
            using (Browser site = Editor())
            {
                string list = Menu(site, "Články"), html = site.Get(list);
                string create = Link(html, "<div class=\"newObject\">&nbsp;</div>");
                html = site.Get(create);
                // The first post has a module key but no title, so the form comes back with the
                // required-field message.
                html = site.Post(create, Fields(html, Name(html, "WM02_ModuleKey"), "archiv", Name(html, "_Button_save"), "Uložit"));
                Assert.Contains("Není zadaná hodnota pro 'Titulek'", html);
                // The second post is built from that re-rendered form, so the module key it still
                // carries goes along with the title.
                site.Post(create, Fields(html, Name(html, "WM02_Title"), "Článek ze správy", Name(html, "_Button_save"), "Uložit"));
                Assert.Equal(HttpStatusCode.Found, site.Status);

                // The new row is found by its title and module key, and the edit link at the start
                // of the row gives its detail.
                Match row = Regex.Match(site.Get(list), "href=\"([^\"]+)\"><div class=\"rowEdit\">&nbsp;</div></a></td><td>[^<]*</td><td>Článek ze správy</td><td>archiv</td>");
                Assert.True(row.Success);
                string detail = "/" + WebUtility.HtmlDecode(row.Groups[1].Value);
                html = site.Get(detail);
                // Pressing the delete button of the detail removes the record, and the follow-up
                // list no longer shows it.
                site.Post(detail, Fields(html, Name(html, "_Button_delete"), "Smazat"));
                Assert.Equal(HttpStatusCode.Found, site.Status);
                Assert.DoesNotContain("Článek ze správy", site.Get(list));
            }
        }

        [Fact]
        public void RightsGranted_ShowTheVisitorHerMenuItem_AndLetHerEditTheBanners()
        {
            // Two Browser instances keep two separate sessions, one for the visitor and one for
            // the editor.
            using (Browser jana = new Browser())
            using (Browser site = Editor())
            {
                jana.LogIn("jana", "jana");
                // Before any grant, the visitor sees neither the menu item nor the edit links on
                // the banner page.
                Assert.DoesNotContain(">Články<", jana.Get("/DSystem.aspx?cm_action=system&systemMenu=100001"));
                Assert.DoesNotContain("class=\"editChange\"", jana.Get("/content/cz/reklama.aspx"));

                string rights = "/DSystem.aspx?cm_action=rights", html = site.Get(rights);
                Assert.Contains("<option value=\"WM22_Banner\">WM22_Banner</option>", html); // the objects of the CMS's design
                // After read and write on WM22_Banner are granted, the visitor's existing session
                // shows edit links without logging in again.
                Grant(site, html, "WM22_Banner", "checkObjReadAllow", "checkObjWriteAllow");
                Assert.Contains("class=\"editChange\"", jana.Get("/content/cz/reklama.aspx"));

                html = site.Get(rights);
                // This radio switches the rights page to the task tree; its id serves as the event
                // target of the auto-postback.
                Match tree = Regex.Match(html, "id=\"([^\"]+)\" type=\"radio\" name=\"([^\"]+)\" value=\"Strom úloh\"");
                html = site.Post(rights, Fields(html, "__EVENTTARGET", tree.Groups[1].Value, tree.Groups[2].Value, "Strom úloh"));
                // The option value of the tree node is found by its title (&#225; is an encoded
                // "á") and then granted read.
                Grant(site, html, WebUtility.HtmlDecode(Regex.Match(html, "<option value=\"(SD11_Tree:\\d+)\">Čl&#225;nky</option>").Groups[1].Value), "checkObjReadAllow");

                Assert.Contains(">Články</a>", jana.Get("/DSystem.aspx?cm_action=system&systemMenu=100001"));
            }
        }

        [Fact]
        public void OrderLine_SuggestsTheProductsWhileTyping()
        {
            using (Browser site = Editor())
            {
                string detail = "/" + WebUtility.HtmlDecode(Regex.Match(PetrsOrders(site, Menu(site, "Objednávky")), "href=\"(DSystem.aspx\\?cm_action=detail&objectname=WM07_Order&id=6005&[^\"]+)\"").Groups[1].Value);
                // The new-record link of the order's detail opens a new order line, and box is the
                // name of its product field.
                string create = Link(site.Get(detail), "<div class=\"newObject\">&nbsp;</div>"), html = site.Get(create), box = Name(html, "WM08_WM05_id");
                // The Anthem callback posts "kolo" as the typed text. The reply carries script
                // with escaped quotes, which is why the expected text contains backslashes.
                string reply = site.Post(create, Fields(html, "Anthem_CallBack", "true", "__EVENTTARGET", box, box, "kolo")); // the box's callback
                Assert.Contains("data-value=\\\"7010\\\" data-text=\\\"Horské kolo Bystřina\\\"", reply);
            }
        }

        [Fact]
        public void EditMenuOfAPage_OpensTheRecord_AndACopyGetsItsOwnNiceUrl()
        {
            using (Browser site = Editor())
            {
                // The page shows the editor an "Upravit" link in its edit menu, and the link is
                // absolute.
                string edit = Regex.Match(site.Get("/cz/aktuality.html"), "class=\"editChange\" href=\"([^\"]+)\">Upravit<").Groups[1].Value;
                Assert.Contains("value=\"Úvod\"", site.Get(new Uri(WebUtility.HtmlDecode(edit)).PathAndQuery));

                // Copying article 6201 redirects to the copy's detail, whose absolute address is
                // in Location.
                site.Get("/CMSSystem.aspx?cm_action=objectcopy&objectname=WM02_Article&objectid=6201");
                Assert.Equal(HttpStatusCode.Found, site.Status);
                string html = site.Get(new Uri(site.Location).PathAndQuery);
                Assert.Contains("value=\"Archivní článek\"", html);
                // The copy keeps the title but gets the original's nice URL with the suffix -1, so
                // its URL differs from the original's.
                Assert.Contains("value=\"archivni-clanek-1\"", html);
            }
        }

        [Fact]
        public void AdminOrders_AskTheVisitorToLogIn_AndShowTheEditorTheOrders()
        {
            using (Browser site = new Browser())
            {
                // The anonymous request is redirected to the login action, then on to the login
                // page of the Czech index.
                site.Get("/Admin.aspx?action=orders");
                Assert.Equal("/Default.aspx?cm_action=login", site.Location);
                site.Get(site.Location);
                Assert.Equal("/cz/index.html?cm_action=login", site.Location);
                Assert.Contains("<input type=\"password\" id=\"Login_Password\" name=\"Login_Password\" />", site.Get(site.Location));

                // The same browser logs in, and the page that refused it before now lists the
                // orders.
                site.LogIn("admin", "admin");
                Assert.Contains("<td>2025-6012</td><td>Petr Svoboda</td>", site.Get("/Admin.aspx?action=orders"));
            }
        }

        [Fact]
        public void AgmoTestPage_SendsTheSmsToTheAgmoPage()
        {
            using (Browser site = Editor())
            {
                string html = site.Get("/AgmoTest.aspx");
                Assert.Contains("value=\"/Agmo.aspx\"", html);
                // Field names in page order are the target page, the phone and the SMS text, so
                // indexes 1 and 2 are the phone and the text.
                string[] inputs = Regex.Matches(html, "<(?:input|textarea) name=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray(); // page, phone, SMS
                site.Post("/AgmoTest.aspx", Fields(html, inputs[1], "+420777111222", inputs[2], "STAV 2025-6001", Button(html, "Test"), "Test"));
                // The redirect builds the query string: "+" in the phone becomes %2b and the space
                // in the text becomes "+".
                Assert.Equal("/Agmo.aspx?methName=NewSMS&id=0&phone=%2b420777111222&data=STAV+2025-6001", site.Location);
                // The SMS page answers OK and then its reply parameters, whose text is UTF-8
                // percent-encoded.
                Assert.StartsWith("OK\nphone=%2b420777111222&data=D%c4%9bkujeme", site.Get(site.Location));
            }
        }

        [Fact]
        public void HomePage_StaysTheFirstPageOfTheMenu_AfterItIsEdited()
        {
            using (Browser site = Editor())
            {
                // The edit link with id=20 is the home page's record, and it is cut to its path
                // and query.
                string edit = new Uri(WebUtility.HtmlDecode(Regex.Match(site.Get("/cz/uvod.html"), "class=\"editChange\" href=\"([^\"]+id=20&[^\"]+)\"").Groups[1].Value)).PathAndQuery;
                string html = site.Get(edit);
                site.Post(edit, Fields(html, Name(html, "WM01_Content"), "<p>Úvodní stránka webu, nově upravená.</p>", Name(html, "_Button_save"), "Uložit"));
                // A new anonymous Browser reads /cz/index.html, so the edited content must be
                // published and still reached as the first page.
                Assert.Contains("<p>Úvodní stránka webu, nově upravená.</p>", new Browser().Get("/cz/index.html"));
            }
        }
    }
}
