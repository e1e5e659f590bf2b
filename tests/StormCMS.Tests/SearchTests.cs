using System.Net;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>J26: the search box's results over pages, articles, categories, products, the gallery and files.</summary>
    public class SearchTests
    {
        [Fact]
        public void Search_FindsAPageAnArticleAndAProductByAWord()
        {
            using (Browser site = new Browser())
            {
                // "deštník" written without its accents and in capitals: the plain search ignores both
                string html = site.Get("/content/cz/hledani.aspx?searchstring=DESTNIK");
                Assert.Equal(HttpStatusCode.OK, site.Status);
                Assert.Contains("<a href=\"pece-o-destniky.html\">", html);
                Assert.Contains(". Nová kolekce deštníků</a>", html);
                Assert.Contains("<a href=\"/content/cz/katalog.aspx?catalog=4010&product=4020\">", html);

                html = site.Get("/content/cz/hledani.aspx?searchstring=xyzzy");
                Assert.Contains("Nalezeno 0 odkazů", html);
                Assert.DoesNotContain("search-result-content", html);
            }
        }
    }
}
