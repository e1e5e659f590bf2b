/*
 * Downloads the print page for one product with a plain WebClient and checks that a PDF came back.
 * It then reads the words of the first page with PdfPig to find the form's heading and the
 * product's name, code and price.
 */
using System.Net;
using UglyToad.PdfPig;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>PrintPage (content/cz/tisk.aspx) prints a product into the PDF form of its config file.</summary>
    public class PrintTests
    {
        [Fact]
        public void PrintPage_FillsTheFormWithTheProduct()
        {
            using (WebClient web = new WebClient())
            {
                byte[] pdf = web.DownloadData(Browser.Root + "/content/cz/tisk.aspx?produkt=8010");
                Assert.Equal("application/pdf", web.ResponseHeaders[HttpResponseHeader.ContentType]);
                using (PdfDocument doc = PdfDocument.Open(pdf))
                {
                    // Words are joined with spaces in PdfPig's order, so each phrase checked must
                    // come out as adjacent words.
                    string text = string.Join(" ", doc.GetPage(1).GetWords());
                    Assert.Contains("Produktový list", text); // the form
                    Assert.Contains("Konvice Ledňáček", text);
                    Assert.Contains("LED-100", text);
                    Assert.Contains("1299,50 Kč", text);
                }
            }
        }
    }
}
