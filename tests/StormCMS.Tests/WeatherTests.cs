/*
 * Fetches the weather page and checks that station 1's reading time and values appear in the
 * rendered boxes.
 */
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>The weather box shows the readings of station 1 from the weather SOAP stand-in (content/cz/pocasi.aspx).</summary>
    public class WeatherTests
    {
        [Fact]
        public void WeatherBox_ShowsTheStationsLatestReadings()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/content/cz/pocasi.aspx");
                Assert.Contains("<div class=\"date\">1.5.2024 12:00</div>", html);
                // The value uses a decimal comma, and the caption, value and unit divs are
                // separated by tab characters.
                Assert.Contains("<div class=\"caption\">Teplota vzduchu</div>\t<div class=\"value\">18,3</div>\t<div class=\"unit\">°C</div>", html);
                Assert.Contains("<div class=\"field Smer\" id=\"field_5\">\t<div class=\"caption\">Směr větru</div>\t<div class=\"value\">SV 30</div>", html);
            }
        }
    }
}
