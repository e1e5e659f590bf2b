/*
 * Posts JSON straight to the site's .asmx script services and compares the raw JSON replies.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>The site's web services, called from the page's script (JSON).</summary>
    public class WebServiceTests
    {
        /// <summary>
        /// Blocks on .Result for the response. It fails the test on any status other than 200
        /// before returning the body.
        /// </summary>
        static string call(string url, string json)
        {
            using (HttpClient client = new HttpClient())
            {
                HttpResponseMessage response = client.PostAsync(Browser.Root + url, new StringContent(json, Encoding.UTF8, "application/json")).Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                return response.Content.ReadAsStringAsync().Result;
            }
        }

        [Fact]
        public void CodeCompletion_CompletesProductNamesAndCodes()
        {
            // ASP.NET script services wrap the result in "d". The prefix matches product names,
            // and each entry reads code, " - ", name.
            Assert.Equal("{\"d\":[\"KOLO-01 - Horské kolo Bystřina\",\"PRILBA-01 - Horská přilba Skála\"]}",
                call("/WebService.asmx/GetCodeCompletion", "{\"prefixText\":\"Horsk\",\"count\":10}"));
            // A prefix can match the code as well as the name, and count caps the list at one
            // entry.
            Assert.Equal("{\"d\":[\"KOLO-01 - Horské kolo Bystřina\"]}", call("/WebService.asmx/GetCodeCompletion", "{\"prefixText\":\"KOLO\",\"count\":1}"));
            Assert.Equal("{\"d\":\"Test\"}", call("/CMSService.asmx/Test", "{}"));
        }
    }
}
