using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>
    /// J22, J23: the catalog (content/cz/katalog.aspx) and the basket (kosik.aspx, kosik-nv.aspx), on the seed's
    /// products of the module "catalog" (ids 3000-3999).
    /// </summary>
    public class ShopTests
    {
        /// <summary>What the browser posts when a control of the page calls __doPostBack(target, argument): the page's hidden fields and the given ones.</summary>
        static Dictionary<string, string> PostBack(string html, string target, string argument, params string[] fields)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(html, "<input[^>]*type=\"hidden\"[^>]*>"))
                form[Regex.Match(input.Value, "name=\"([^\"]*)\"").Groups[1].Value] = WebUtility.HtmlDecode(Regex.Match(input.Value, "value=\"([^\"]*)\"").Groups[1].Value);
            form["__EVENTTARGET"] = target;
            form["__EVENTARGUMENT"] = argument;
            for (int i = 0; i < fields.Length; i += 2)
                form[fields[i]] = fields[i + 1];
            return form;
        }

        /// <summary>What the product page's script does: adds to the basket by AJAX; its JSON reply.</summary>
        static string addToBasket(Browser site, string query)
        {
            return site.Get("/CMSSystem.aspx?cm_action=ajax_addtobasket&ModuleKey=catalog&" + query);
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
                Assert.Contains(">Košík na lahev</a></h2>", site.Get("/content/cz/katalog.aspx?catalog=3000&page=1"));
                Assert.DoesNotContain("Cyklolahev Vodopád", html); // hidden

                html = site.Get("/content/cz/katalog.aspx?catalog=3001");
                site.Post("/content/cz/katalog.aspx?catalog=3001", PostBack(html, "filter", "setFilter", "filter$Edit_3041_WM31_ValueText", "750 ml"));
                html = site.Get(new Uri(site.Location).PathAndQuery);
                Assert.Contains("Produktů: 1 ", html);
                Assert.Contains(">Cyklolahev Tok</a>", html);

                string clicks = "/CMSSystem.aspx?cm_action=ajax_getobject&ObjectName=WM05_Catalog&ObjectId=3010";
                int before = int.Parse(Regex.Match(site.Get(clicks), "'WM05_Clicks' : '(\\d+)'").Groups[1].Value);
                html = site.Get("/content/cz/katalog.aspx?catalog=3001&productId=3010");
                Assert.Contains("<h1>Cyklolahev Proud</h1>", html);
                Assert.Contains("Objem: 500 ml", html);
                Assert.Contains("productId=3011\">Cyklolahev Tok</a>", html); // related
                Assert.Contains("'WM05_Clicks' : '" + (before + 1) + "'", site.Get(clicks));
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
                html = site.Post("/content/cz/katalog.aspx?catalog=3001", PostBack(html, "", "", "catalog$basketCount_3010", "2", "catalog$basketAdd_3010", "Do košíku"));
                Assert.Contains("alert(\"Zboží bylo přidáno do košíku.\")", html);
                Assert.Contains("\"Count\" : 3,", addToBasket(site, "Count=1&Id=3012&VariantId=3015"));

                html = site.Get("/content/cz/kosik.aspx");
                Assert.Contains("<td>Košík na lahev Stříbrný</td>", html);
                site.Post("/content/cz/kosik.aspx", PostBack(html, "basket", "countBasket", Regex.Match(html, "name=\"(basket\\$countEdit_3010_\\d+)\"").Groups[1].Value, "3",
                    Regex.Match(html, "name=\"(basket\\$countEdit_3012_\\d+)\"").Groups[1].Value, "1"));
                html = site.Get("/content/cz/kosik.aspx");
                Assert.Contains("Celkem: 4 ks, 700,00 Kč bez DPH, 847,00 Kč s DPH", html);

                html = site.Get("/content/cz/kosik-nv.aspx"); // the basket's controller (NVBasketControl)
                site.Post("/content/cz/kosik-nv.aspx", PostBack(html, "__Page", Regex.Match(html, "'(OnItemRemove_3012_\\d+)'").Groups[1].Value));
                html = site.Get("/content/cz/kosik.aspx");
                Assert.DoesNotContain("Košík na lahev", html);
                Assert.Contains("Celkem: 3 ks, 600,00 Kč bez DPH, 726,00 Kč s DPH", html);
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
                later.LogIn("jana", "jana");
                string html = later.Get("/content/cz/kosik.aspx");
                Assert.Contains("<td>Cyklolahev Tok </td>", html);
                later.Post("/content/cz/kosik.aspx", PostBack(html, "basket", Regex.Match(html, "'(itemRemove_3011_\\d+)'").Groups[1].Value));
                using (Browser third = new Browser())
                {
                    third.LogIn("jana", "jana");
                    Assert.Contains("Košík je prázdný.", third.Get("/content/cz/kosik.aspx"));
                }
            }
        }
    }
}
