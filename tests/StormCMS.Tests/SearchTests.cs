using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>The search box's results over pages, articles, categories, products, the gallery and files.</summary>
    public class SearchTests
    {
        [Fact]
        public void Search_FindsAPageAndAnArticleByAWord()
        {
            using (Browser site = new Browser())
            {
                // "deštník" written without its accents and in capitals: the plain search ignores both
                string html = site.Get("/content/cz/hledani.aspx?searchstring=DESTNIK");
                Assert.Equal(HttpStatusCode.OK, site.Status);
                Assert.Contains("<a href=\"pece-o-destniky.html\">", html);
                Assert.Contains(". Nová kolekce deštníků</a>", html);

                html = site.Get("/content/cz/hledani.aspx?searchstring=xyzzy");
                Assert.Contains("Nalezeno 0 odkazů", html);
                Assert.DoesNotContain("search-result-content", html);

                // a plus sign is searched as typed, not as a space between two words
                html = site.Get("/content/cz/hledani.aspx?searchstring=" + WebUtility.UrlEncode("xyzzy+destnik"));
                Assert.Contains("value=\"xyzzy+destnik\"", html);
                Assert.Contains("Nalezeno 0 odkazů", html);
            }
        }

        [Fact]
        public void SearchResults_OpenTheirArticleCategoryAndProduct()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/content/cz/hledani.aspx?searchstring=DESTNIK");
                Assert.Contains("<h1>Nová kolekce deštníků</h1>", site.Get(Regex.Match(html, "<a href=\"([^\"]+)\">\\d+\\. Nová kolekce deštníků<").Groups[1].Value));
                html = site.Get("/content/cz/hledani.aspx?searchstring=cykl");
                Assert.Contains("Produktů: 3 ", site.Get(Regex.Match(html, "<a href=\"([^\"]+)\">\\d+\\. Cyklistické doplňky<").Groups[1].Value));
                Assert.Contains("Kód: LAH-02", site.Get(Regex.Match(html, "<a href=\"([^\"]+)\">\\d+\\. Cyklolahev Tok<").Groups[1].Value)); // not Proud, whose clicks ShopTests counts
            }
        }
    }
}
