/*
 * Runs the shop end to end with one Browser per visitor or editor; several Browsers in one test
 * stand for separate sessions. The helpers addToBasket and checkOut do what a visitor's clicks do,
 * and stock reads a product page. Mails are read through Servers.WaitForMail and records through
 * AjaxTests.getObject. The tests share the seed's data and change it: stock, clicks, orders and
 * seats. Checks are therefore relative (a stock read before, a fresh email per order) or use
 * different seats.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>
    /// The catalog (content/cz/katalog.aspx), the basket (kosik.aspx), the order (objednavka.aspx) with its
    /// mails and card payments (MuzoResponse.aspx, platba-payu*.aspx), the editor's orders (objednavky.aspx) and the
    /// seats of a concert (rezervace.aspx), on the seed's products of the module "catalog" (ids 3000-3999).
    /// </summary>
    public class ShopTests
    {
        /// <summary>What the product page's script does: adds to the basket by AJAX; its JSON reply.</summary>
        static string addToBasket(Browser site, string query)
        {
            // The query is appended after a fixed ModuleKey=catalog, so it must not start with '&'
            // or '?'.
            return site.Get("/CMSSystem.aspx?cm_action=ajax_addtobasket&ModuleKey=catalog&" + query);
        }

        /// <summary>Checks the basket out: delivery by post and the payment, then the contact; the reply to the last post.</summary>
        static string checkOut(Browser site, string payment, string email)
        {
            string page = "/content/cz/objednavka.aspx", html = site.Get(page);
            // The first step posts delivery and payment and is expected to redirect. The contact
            // step is then read from site.Location.
            site.Post(page, Browser.PostBack(html, "order", "nextPage", "order$catalog_delivery", "delivery_1", "order$catalog_payments", payment));
            // PathAndQuery strips scheme and host from the redirect, so the next Get stays on the
            // same site.
            page = new Uri(site.Location).PathAndQuery;
            // The reply to the last post is returned. Tests read from it the confirmation alert,
            // the validation errors or, for a card payment, site.Location.
            return site.Post(page, Browser.PostBack(site.Get(page), "order", "saveOrder", "order$Order_Name", "Eva Malá", "order$Order_Email", email));
        }

        static int stock(Browser site, int product)
        {
            // int.Parse throws a FormatException when "Skladem: N ks" is not on the page, as the
            // group is then empty.
            return int.Parse(Regex.Match(site.Get("/content/cz/katalog.aspx?catalog=3001&productId=" + product), "Skladem: (\\d+) ks").Groups[1].Value);
        }

        static string newEmail()
        {
            // Ticks modulo 10^8 give a local part that differs between runs, so WaitForMail can
            // pick out this order's mails.
            return "eva" + DateTime.Now.Ticks % 100000000 + "@stormcms.test";
        }

        [Fact]
        public void Catalog_ListsACategoryByPagesAndParameter_AndOpensAProduct()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/cz/katalog/cyklisticke-doplnky.html"); // the category and its subcategory, two on a page
                Assert.Contains("Produktů: 3 (zobrazeno 1–2)", html);
                Assert.Contains(">Cyklolahev Proud</a></h2>", html);
                Assert.DoesNotContain(">Košík na lahev</a></h2>", html);
                // The first page lists items 1–2 and page=1 shows the third, so pages are counted
                // from 0.
                Assert.Contains(">Košík na lahev</a></h2>", site.Get("/content/cz/katalog.aspx?catalog=3000&page=1"));
                Assert.DoesNotContain("Cyklolahev Vodopád", html); // hidden

                html = site.Get("/content/cz/katalog.aspx?catalog=3001");
                site.Post("/content/cz/katalog.aspx?catalog=3001", Browser.PostBack(html, "filter", "setFilter", "filter$Edit_3041_WM31_ValueText", "750 ml"));
                // The filter post answers with a redirect; the filtered list is read from there.
                html = site.Get(new Uri(site.Location).PathAndQuery);
                Assert.Contains("Produktů: 1 ", html);
                Assert.Contains(">Cyklolahev Tok</a>", html);

                string clicks = "ObjectName=WM05_Catalog&ObjectId=3010";
                // Clicks are read before the visit, so the check holds however often the product
                // was opened earlier.
                int before = int.Parse(Regex.Match(AjaxTests.getObject(clicks), "'WM05_Clicks' : '(\\d+)'").Groups[1].Value);
                html = site.Get("/content/cz/katalog.aspx?catalog=3001&productId=3010");
                Assert.Contains("<h1>Cyklolahev Proud</h1>", html);
                Assert.Contains("Objem: 500 ml", html);
                Assert.Contains("productId=3011\">Cyklolahev Tok</a>", html); // related
                Assert.Contains("'WM05_Clicks' : '" + (before + 1) + "'", AjaxTests.getObject(clicks));
                html = site.Get("/cz/katalog/kosik-na-lahev.html");
                Assert.Contains("<option value=\"3015\">Stříbrný (2 ks)</option>", html);
            }
        }

        [Fact]
        public void Basket_TakesTwoProducts_ChangesACount_AndRemovesOne()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/content/cz/katalog.aspx?catalog=3001");
                // With an empty event target, the posted button field basketAdd_3010 chooses the
                // product, and basketCount_3010 gives 2.
                html = site.Post("/content/cz/katalog.aspx?catalog=3001", Browser.PostBack(html, "", "", "catalog$basketCount_3010", "2", "catalog$basketAdd_3010", "Do košíku"));
                Assert.Contains("alert(\"Zboží bylo přidáno do košíku.\")", html);
                // The reply counts the whole basket: 2 of product 3010 plus this variant's 1 make
                // 3.
                Assert.Contains("\"Count\" : 3,", addToBasket(site, "Count=1&Id=3012&VariantId=3015"));

                html = site.Get("/content/cz/kosik.aspx");
                Assert.Contains("<td>Košík na lahev Stříbrný</td>", html);
                // Item fields carry the product id and a number per basket item, so their names
                // are read from the page.
                site.Post("/content/cz/kosik.aspx", Browser.PostBack(html, "basket", "countBasket", Regex.Match(html, "name=\"(basket\\$countEdit_3010_\\d+)\"").Groups[1].Value, "3",
                    Regex.Match(html, "name=\"(basket\\$countEdit_3012_\\d+)\"").Groups[1].Value, "1"));
                // This page is kept to post a removal from it later, after the item is gone.
                string stale = site.Get("/content/cz/kosik.aspx");
                // Product 3010 costs 200 Kč net and the variant 100 Kč: 3×200 + 100 = 700, and
                // with 21 % VAT 847.
                Assert.Contains("Celkem: 4 ks, 700,00 Kč bez DPH, 847,00 Kč s DPH", stale);

                html = site.Get("/content/cz/kosik-nv.aspx"); // the basket's controller (NVBasketControl)
                // On this page a removal is a postback to "__Page" with the item's OnItemRemove
                // argument.
                site.Post("/content/cz/kosik-nv.aspx", Browser.PostBack(html, "__Page", Regex.Match(html, "'(OnItemRemove_3012_\\d+)'").Groups[1].Value));
                // the same item's removal from the page loaded before (a second tab) finds it gone
                site.Post("/content/cz/kosik.aspx", Browser.PostBack(stale, "basket", Regex.Match(stale, "'(itemRemove_3012_\\d+)'").Groups[1].Value));
                // Removing an item already gone still answers with a redirect (302), not an error.
                Assert.Equal(HttpStatusCode.Found, site.Status);
                html = site.Get("/content/cz/kosik.aspx");
                Assert.DoesNotContain("Košík na lahev", html);
                // 3 × 200 = 600 net, × 1.21 = 726.
                Assert.Contains("Celkem: 3 ks, 600,00 Kč bez DPH, 726,00 Kč s DPH", html);

                html = site.Get("/content/cz/kosik-nv.aspx"); // a count left empty there keeps the item's count
                // An empty count is posted for 3010; the total staying at 3 pieces shows the count
                // was kept.
                site.Post("/content/cz/kosik-nv.aspx", Browser.PostBack(html, "basket", "OnCountBasket", Regex.Match(html, "name=\"(basketCountEdit_3010_\\d+)\"").Groups[1].Value, ""));
                Assert.Equal(HttpStatusCode.Found, site.Status);
                Assert.Contains("Celkem: 3 ks, 726,00 Kč s DPH", site.Get("/content/cz/kosik-nv.aspx"));
            }
        }

        [Fact]
        public void Product_WithANetPriceOnly_IsTaxedAtItsOwnRate_AndFedUnderItsName()
        {
            string code = "PRG-" + DateTime.Now.Ticks % 100000000;
            using (Browser editor = new Browser())
            {
                editor.LogIn("admin", "admin");
                string create = AdminTests.Link(editor.Get(AdminTests.Menu(editor, "Produkty")), "<div class=\"newObject\">&nbsp;</div>"), html = editor.Get(create);
                // Only a net price of 100 is entered, with WM05_WM28_id set to 3090.
                editor.Post(create, AdminTests.Fields(html, AdminTests.Name(html, "WM05_ModuleKey"), "catalog", AdminTests.Name(html, "WM05_Name"), "Program & CD", AdminTests.Name(html, "WM05_Code"), code,
                    AdminTests.Name(html, "WM05_Price"), "100", AdminTests.Name(html, "WM05_WM28_id"), "3090", AdminTests.Name(html, "_Button_save"), "Uložit"));
                // A successful save answers with a redirect (302).
                Assert.Equal(HttpStatusCode.Found, editor.Status);
            }
            // The code is escaped into the DataFilter, and the product's id is taken from the
            // record's JSON-like text.
            string id = Regex.Match(AjaxTests.getObject("ObjectName=WM05_Catalog&DataFilter=" + Uri.EscapeDataString("WM05_Code='" + code + "'")), "'WM05_id' : '(\\d+)'").Groups[1].Value;
            using (Browser site = new Browser())
            {
                // 100 Kč net plus 12 % VAT is 112, which the reply writes padded with spaces and a
                // decimal comma.
                Assert.Contains("\"Price\" : \"   112,0\"", addToBasket(site, "Count=1&Id=" + id)); // 100 Kč and its 12 % VAT
                // In the feed XML the '&' of the name must appear escaped as &amp;.
                Assert.Contains("<PRODUCTNAME>Program &amp; CD</PRODUCTNAME>", site.Get("/CMSSystem.aspx?cm_action=zbozi_cz&rebuild=1"));
            }
        }

        [Fact]
        public void Basket_OfALoggedInVisitor_IsBackAtHerNextLogin()
        {
            using (Browser site = new Browser())
            using (Browser later = new Browser())
            {
                site.LogIn("jana", "jana");
                addToBasket(site, "Count=1&Id=3011");
                addToBasket(site, "Count=1&Id=3012&VariantId=3015");
                // A seat is added through PriceId and the seat element's id in Reservation.
                addToBasket(site, "Count=1&Id=3020&PriceId=3060&Reservation=reservation_reservation_3053");
                // A second Browser with the same login starts a new session, so the basket can
                // only come from what was stored for the login.
                later.LogIn("jana", "jana");
                string html = later.Get("/content/cz/kosik.aspx");
                Assert.Contains("<td>Cyklolahev Tok </td>", html);
                Assert.Contains("<td>Košík na lahev Stříbrný</td>", html); // a variant's item too
                Assert.Contains("<td>Koncert Jaro </td>", html); // and a seat, 300 Kč and 12 % VAT
                // Net 250 + 100 + 300 = 650. Gross 250×1.21 = 302.50, 100×1.21 = 121 and 300×1.12
                // = 336 make 759.50, so each item keeps its own rate.
                Assert.Contains("Celkem: 3 ks, 650,00 Kč bez DPH, 759,50 Kč s DPH", html);
                foreach (string product in new[] { "3011", "3012", "3020" })
                {
                    // The page is loaded again before each removal, because the item numbers in
                    // the remove links come from the current page.
                    html = later.Get("/content/cz/kosik.aspx");
                    later.Post("/content/cz/kosik.aspx", Browser.PostBack(html, "basket", Regex.Match(html, "'(itemRemove_" + product + "_\\d+)'").Groups[1].Value));
                }
                using (Browser third = new Browser())
                {
                    // A third login sees an empty basket, so removals are stored as well; this
                    // also leaves the login's basket empty for other tests.
                    third.LogIn("jana", "jana");
                    Assert.Contains("Košík je prázdný.", third.Get("/content/cz/kosik.aspx"));
                }
            }
        }

        [Fact]
        public void Order_GetsItsNumber_TakesTheStock_IsMailed_AndTheEditorSetsItsState()
        {
            string email = newEmail();
            using (Browser site = new Browser())
            {
                int before = stock(site, 3011);
                addToBasket(site, "Count=2&Id=3011");
                string html = checkOut(site, "payment_1", email);
                Assert.Contains("alert(\"Vaše objednávka byla odeslána.\")", html);
                // The stock drops by the 2 ordered pieces when the order is saved.
                Assert.Equal(before - 2, stock(site, 3011));

                Mail mail = Servers.WaitForMail(m => m.EnvelopeTo == email);
                string number = Regex.Match(mail.Subject, "^Objednávka (OBJ-\\d{6})$").Groups[1].Value;
                // The Tok bottle costs 250 Kč net, and 2 × 250 × 1.21 = 605.
                Assert.Contains("LAH-02 Cyklolahev Tok : 2 ks, 605,00 Kč", mail.Body);
                // 605 + 120 Kč for delivery_1 = 725.
                Assert.Contains("Celkem k úhradě: 725,00 Kč", mail.Body); // with the post's 120 Kč
                Assert.Contains(email, Servers.WaitForMail(m => m.EnvelopeTo == "obchod@stormcms.test" && m.Subject == "Nová objednávka " + number).Body);
                Assert.Contains("Košík je prázdný.", site.Get("/content/cz/kosik.aspx"));
            }
            using (Browser editor = new Browser())
            {
                editor.LogIn("admin", "admin");
                string html = editor.Get("/content/cz/objednavky.aspx");
                // The order's id is taken from the editor's list row that holds the customer's
                // email.
                string page = "/content/cz/objednavky.aspx?id=" + Regex.Match(html, "<a href=\"\\?id=(\\d+)\">[^<]*</a> [^<]* Eva Malá " + email).Groups[1].Value;
                html = editor.Post(page, Browser.PostBack(editor.Get(page), "order", "SendClick", "order$Edit_OrderState", "odeslaná"));
                // A state given as text is refused with a validation message.
                Assert.Contains("Chybně zadaná hodnota pro 'Stav objednávky'", html);
                // The numeric state value 20 is accepted, and the customer then gets a mail whose
                // subject ends with " byla odeslána".
                html = editor.Post(page, Browser.PostBack(editor.Get(page), "order", "SendClick", "order$Edit_OrderState", "20"));
                Assert.Contains("je uložena.\")", html);
                Assert.NotNull(Servers.WaitForMail(m => m.EnvelopeTo == email && m.Subject.EndsWith(" byla odeslána")));
            }
        }

        [Fact]
        public void Order_WithoutEmail_IsRefused()
        {
            using (Browser site = new Browser())
            {
                addToBasket(site, "Count=1&Id=3011");
                string html = checkOut(site, "payment_1", "");
                // Checkout stops with an alert, and the email field is marked with the error
                // class.
                Assert.Contains("alert(\"Není zadaná hodnota pro 'E-mail'", html);
                Assert.Contains("id=\"order_Order_Email\" type=\"text\" value=\"\" class=\" error\"", html);
                // A refused order leaves the basket as it was.
                Assert.Contains("Cyklolahev Tok", site.Get("/content/cz/kosik.aspx")); // still in the basket
            }
        }

        [Fact]
        public void Order_OfAnEditorLoggedInAtTheAdministrationsGate_IsSaved()
        {
            using (Browser site = new Browser())
            {
                // The login goes through the administration's own login page, posted with
                // Browser.Form.
                site.Post("/admin/Login.aspx", Browser.Form(site.Get("/admin/Login.aspx"), "login$loginUserName", "admin", "login$loginPassword", "admin", "login$loginButton", "Přihlásit"));
                addToBasket(site, "Count=1&Id=3010");
                Assert.Contains("alert(\"Vaše objednávka byla odeslána.\")", checkOut(site, "payment_1", newEmail()));
            }
        }

        [Fact]
        public void CardPayment_GatewaysSignedAnswerMarksTheOrderPaid_ARefusedOrForgedOneDoesNot()
        {
            using (Browser site = new Browser())
            {
                foreach (string decision in new[] { "accept", "refuse" })
                {
                    addToBasket(site, "Count=1&Id=3010");
                    // payment_2 is the card payment; checkout then redirects to the card gateway,
                    // whose address site.Location holds.
                    checkOut(site, "payment_2", newEmail());
                    string gateway = site.Location;
                    Assert.StartsWith(Servers.Url("webpay") + "/rb/order.do?", gateway);
                    // 200 Kč × 1.21 = 242, plus 90 Kč for the card, is 332 Kč; the gateway gets it
                    // in hundredths, 33200.
                    Assert.Contains("&AMOUNT=33200&", gateway); // 242 Kč and the post's 90 Kč for a card
                    // MERORDERNUM holds the order's record id, used below to read WM07_Order.
                    string order = Regex.Match(gateway, "MERORDERNUM=(\\d+)").Groups[1].Value;

                    // The gateway decides by the added decision parameter and redirects back to
                    // the shop's answer page.
                    site.Get(gateway + "&decision=" + decision); // the button of the gateway's page
                    string answer = new Uri(site.Location).PathAndQuery;
                    string html = site.Get(answer);
                    string paid = "'WM07_PayState' : '1'", state = AjaxTests.getObject("ObjectName=WM07_Order&ObjectId=" + order);
                    if (decision == "accept")
                    {
                        Assert.Contains("Platba byla přijata", html);
                        Assert.Contains(paid, state);
                    }
                    else
                    {
                        Assert.Contains("Platba nebyla přijata.", html);
                        Assert.DoesNotContain(paid, state);
                        // The refused answer's PRCODE=30 is changed to PRCODE=0. Its signature
                        // then no longer matches, so the page must still refuse and the order
                        // stays unpaid.
                        Assert.Contains("Platba nebyla přijata.", site.Get(answer.Replace("PRCODE=30", "PRCODE=0"))); // its signature no longer fits
                        Assert.DoesNotContain(paid, AjaxTests.getObject("ObjectName=WM07_Order&ObjectId=" + order));
                    }
                }
            }
        }

        [Fact]
        public void PayU_PaysAnOrderAndTellsItsState()
        {
            using (Browser site = new Browser())
            {
                string email = newEmail();
                addToBasket(site, "Count=1&Id=3010");
                // The checkout reply links to the order with objednavka=id; its number comes from
                // the customer's mail.
                string order = Regex.Match(checkOut(site, "payment_1", email), "objednavka=(\\d+)").Groups[1].Value;
                string number = Regex.Match(Servers.WaitForMail(m => m.EnvelopeTo == email).Subject, "OBJ-\\d+").Value;
                string query = "?objednavka=" + order + "&cislo=" + number;

                string html = site.Get("/content/cz/platba-payu.aspx" + query); // the form the page's script posts to PayU
                Dictionary<string, string> form = new Dictionary<string, string> { { "decision", "accept" } };
                // The regex expects type, name and value in this order; values are HTML-decoded as
                // a browser would post them.
                foreach (Match input in Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]*)\" value=\"([^\"]*)\">"))
                    form[input.Groups[1].Value] = WebUtility.HtmlDecode(input.Groups[2].Value);
                // 242 Kč plus 120 Kč for delivery_1 is 362 Kč, in hundredths 36200.
                Assert.Equal("36200", form["amount"]);
                Assert.Contains("Platba přijata", site.Post(Servers.Url("payu") + "/paygw/UTF/NewPayment", form));

                Assert.Contains("Platba přijata – skončena", site.Get("/content/cz/platba-payu-stav.aspx" + query));
                Assert.Contains("'WM07_PayState' : '1'", AjaxTests.getObject("ObjectName=WM07_Order&ObjectId=" + order));
            }
        }

        [Fact]
        public void Reservation_SeatIsBookedOnce()
        {
            using (Browser site = new Browser())
            using (Browser other = new Browser())
            {
                const string seat = "Count=1&Id=3020&PriceId=3061&Reservation=reservation_reservation_3052";
                Assert.Contains("<span>A2</span></a>", site.Get("/content/cz/rezervace.aspx"));
                // The student price 3061: 300 Kč less 20 % is 240, and with 12 % VAT 268.80,
                // written as "   268,8".
                Assert.Contains("\"Count\" : 1,\"Price\" : \"   268,8\"", addToBasket(site, seat)); // a student's ticket: 300 Kč less 20 %, with 12 % VAT
                // Adding a seat already in the basket takes it out again, so a third add is needed
                // to hold it for the order.
                Assert.Contains("\"Count\" : 0,", addToBasket(site, seat)); // chosen again: given back
                addToBasket(site, seat);
                Assert.Contains("id=\"reservation_reservation_3052\" class=\"rezervace-objekt rezervace-level-1 selected\"", site.Get("/content/cz/rezervace.aspx"));
                Assert.Contains("alert(\"Vaše objednávka byla odeslána.\")", checkOut(site, "payment_1", newEmail()));

                string html = other.Get("/content/cz/rezervace.aspx");
                // The other visitor sees A2 as reserved once the order is saved, while A3 stays
                // free.
                Assert.Contains("class=\"rezervace-objekt rezervace-level-1 reserved\" style=\"position:absolute;left:60px;top:20px;width:40px;height:40px;\"><span>A2</span></DIV>", html);
                Assert.Contains("<span>A3</span></a>", html);
            }
        }

        [Fact]
        public void Order_TakesTheStockAsItIsAtCheckout()
        {
            using (Browser first = new Browser())
            using (Browser second = new Browser())
            {
                int before = stock(first, 3010);
                addToBasket(first, "Count=2&Id=3010");
                // Both baskets hold the product before either checks out. The stock is taken at
                // each checkout, so together they take 2 + 1 = 3.
                addToBasket(second, "Count=1&Id=3010"); // both baskets hold the product as it was
                checkOut(first, "payment_1", newEmail());
                checkOut(second, "payment_1", newEmail());
                Assert.Equal(before - 3, stock(first, 3010));
            }
        }

        [Fact]
        public void Reservation_SeatInTwoBaskets_IsSoldOnce()
        {
            using (Browser site = new Browser())
            using (Browser other = new Browser())
            {
                const string seat = "Count=1&Id=3020&PriceId=3060&Reservation=reservation_reservation_3051";
                addToBasket(site, seat);
                addToBasket(other, seat);
                Assert.Contains("alert(\"Vaše objednávka byla odeslána.\")", checkOut(site, "payment_1", newEmail()));
                string page = "/content/cz/objednavka.aspx";
                // The second basket is refused at its first checkout step, because the seat was
                // sold to the first one.
                Assert.Contains("alert(\"Bohužel Vámi vybraná místa již nelze rezervovat.", other.Post(page, Browser.PostBack(other.Get(page), "order", "nextPage",
                    "order$catalog_delivery", "delivery_1", "order$catalog_payments", "payment_1")));
            }
        }

        [Fact]
        public void Reservation_TicketsOfTwoPriceCategories_CostTheirPriceWithVat()
        {
            using (Browser site = new Browser())
            {
                addToBasket(site, "Count=1&Id=3020&PriceId=3061&Reservation=reservation_reservation_3052");
                addToBasket(site, "Count=1&Id=3020&PriceId=3060&Reservation=reservation_reservation_3053");
                // Prices 3061 (240 Kč) and 3060 (300 Kč) make 540 net, and 540 × 1.12 = 604.80.
                Assert.Contains("Celkem: 2 ks, 540,00 Kč bez DPH, 604,80 Kč s DPH", site.Get("/content/cz/kosik.aspx")); // 240 + 300 Kč and 12 % VAT
            }
            using (Browser site = new Browser()) // standing places: three persons at each of two
                Assert.Contains("\"Count\" : 6,", addToBasket(site, "Count=3&Id=3020&PriceId=3060&Standing=1&Reservation=reservation_reservation_3051;reservation_reservation_3053"));
        }

        [Fact]
        public void ChoiceParameter_TypedOnePerLineInTheAdministration_IsOfferedByTheFilter()
        {
            using (Browser editor = new Browser())
            {
                editor.LogIn("admin", "admin");
                // The menu's href is HTML-encoded, so &amp; is decoded back to '&' and a leading
                // '/' added.
                string detail = "/" + WebUtility.HtmlDecode(Regex.Match(editor.Get(AdminTests.Menu(editor, "Parametry produktů")),
                    "href=\"(DSystem.aspx\\?cm_action=detail&objectname=WM30_UserField&id=3041&[^\"]+)\"").Groups[1].Value);
                string html = editor.Get(detail);
                // The choices of parameter 3041 are typed one per line, separated by CRLF.
                editor.Post(detail, AdminTests.Fields(html, AdminTests.Name(html, "WM30_Values"), "500 ml\r\n750 ml", AdminTests.Name(html, "_Button_save"), "Uložit"));
                html = editor.Get("/content/cz/katalog.aspx?catalog=3001");
                Assert.Contains("<option value=\"500 ml\">500 ml</option>", html);
                editor.Post("/content/cz/katalog.aspx?catalog=3001", Browser.PostBack(html, "filter", "setFilter", "filter$Edit_3041_WM31_ValueText", "500 ml"));
                Assert.Contains(">Cyklolahev Proud</a>", editor.Get(new Uri(editor.Location).PathAndQuery));
            }
        }

        [Fact]
        public void ParameterValue_SavedOnTheValuesPage_IsTheOneTheParametersPageEdits()
        {
            using (Browser editor = new Browser())
            {
                editor.LogIn("admin", "admin");
                string page = "/content/cz/hodnoty.aspx?productId=3013", html = editor.Get(page); // the hidden product, out of the filter's counts
                // Row new0 is a new value of parameter 3041 for product 3013. Ticking its
                // itemCheck makes SendClick save it.
                editor.Post(page, Browser.PostBack(html, "product", "SendClick", "product$values$itemCheck_new0", "on", "product$values$Edit_new0_WM31_WM30_id", "3041"));
                html = editor.Get(page); // the new row's value gets its field's editor
                // After the reload the new row carries its saved id, and its field names are built
                // from that id.
                string id = Regex.Match(html, "name=\"product\\$values\\$itemCheck_(\\d+)\"").Groups[1].Value, edit = "product$values$Edit_" + id + "_WM31_";
                Assert.Contains("Hodnoty parametrů produktu Cyklolahev Vodopád jsou uloženy.", editor.Post(page, Browser.PostBack(html, "product", "SendClick",
                    "product$values$itemCheck_" + id, "on", edit + "WM30_id", "3041", edit + "ValueText", "750 ml")));
                // The parameters page shows the value saved on the values page as the selected
                // choice.
                Assert.Contains("<option selected=\"selected\" value=\"750 ml\">750 ml</option>", editor.Get("/content/cz/parametry.aspx?productId=3013"));
            }
        }

        [Fact]
        public void PriceList_OfACategory_HoldsItsOwnProducts()
        {
            using (Browser editor = new Browser())
            {
                editor.LogIn("admin", "admin");
                // Category 3001 lists LAH-01. Category 3000 on the next line lists KOS-01, and the
                // page holds products of the category itself.
                Assert.Contains("<div>LAH-01</div>", editor.Get("/Admin.aspx?action=ceny&tree=3001")); // without subcategories
                Assert.Contains("<div>KOS-01</div>", editor.Get("/Admin.aspx?action=ceny&tree=3000"));
            }
        }
    }
}
