/*
 * Calls the AJAX actions of CMSSystem.aspx and the Anthem page methods, then reads the replies.
 * Single-quoted replies are read by substring and Anthem JSON with JavaScriptSerializer. getObject
 * opens a separate editor session for each read, so changes are checked as stored, not as the
 * calling session sees them. The tests change seeded data: they rate the bike, add a newsletter
 * contact, import products into the catalog and remove an order line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using OfficeOpenXml;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>The AJAX actions, the Anthem page methods of StormCMSPage and the CMS module's calls.</summary>
    public class AjaxTests
    {
        /// <summary>What the page's script does for an Anthem page method: posts the page with the Anthem fields.</summary>
        static Dictionary<string, object> anthem(Browser site, string page, string method, string args)
        {
            // The Anthem fields name the method, and its arguments are a JSON array in a string.
            string json = site.Post(page, new Dictionary<string, string> { { "Anthem_CallBack", "true" }, { "Anthem_Method", method }, { "Anthem_Args", args } });
            // The reply is a JSON object with "value" and "error" keys; the cast fails if it is
            // anything else.
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
        }

        /// <summary>An editor's ajax_getobject: the objects as the script reads them.</summary>
        internal static string getObject(string query)
        {
            // The editor's session lasts for this one request. Editors are needed because a
            // visitor gets no items, as the rating test shows.
            using (Browser editor = new Browser())
            {
                editor.LogIn("admin", "admin");
                return editor.Get("/CMSSystem.aspx?cm_action=ajax_getobject&" + query);
            }
        }

        [Fact]
        public void Rating_IsStoredAndAveraged_AndAjaxGetObjectReturnsTheProduct()
        {
            using (Browser site = new Browser())
            {
                // the seed's bike is rated 4 by two visitors; a third gives 1
                string reply = site.Get("/CMSSystem.aspx?cm_action=ajax_rating&ObjectName=WM05_Catalog&ObjectId=7010&RatingProperty=Rating&RatingCountProperty=RatingCount&Rating=1");
                // The two seeded ratings of 4 plus this 1 give 9 over a count of 3, so RawRating
                // is 3.
                Assert.Contains("\"Count\" : 3,\"RawRating\" : 3}", reply);

                // DataFormat is a template of field names in braces. It is escaped because it
                // contains braces, spaces and a colon.
                string product = getObject("ObjectName=WM05_Catalog&ObjectId=7010&DataFormat=" + Uri.EscapeDataString("{Code}: {Name}"));
                Assert.Contains("'count' : 1,", product);
                Assert.Contains("'WM05_Rating' : '3',", product);
                Assert.Contains("'WM05_RatingCount' : '3',", product);
                Assert.Contains("'ToString' : 'KOLO-01: Horské kolo Bystřina' }", product);
                Assert.DoesNotContain("'items'", site.Get("/CMSSystem.aspx?cm_action=ajax_getobject&ObjectName=WM05_Catalog&ObjectId=7010")); // not to a visitor
            }
        }

        [Fact]
        public void AddContact_SignsAnAddressUp_AndOverwritesNoFieldOfAContact()
        {
            using (Browser site = new Browser())
            {
                // Ticks modulo a million make the address differ from run to run. The name is left
                // empty so each call can append its own.
                string email = "odber" + DateTime.Now.Ticks % 1000000 + "@stormcms.test", add = "/CMSSystem.aspx?cm_action=ajax_addcontact&ModuleKey=newsletter&email=" + email + "&Name=";
                Assert.Contains("'Status' : 'OK'", site.Get(add + "Eva"));
                // Signing the same address up a second time with another name still answers OK.
                Assert.Contains("'Status' : 'OK'", site.Get(add + "Petr"));
                // The stored name stays the first one, so the second sign-up did not overwrite it.
                Assert.Contains("'WM16_Name' : 'Eva',", getObject("ObjectName=WM16_Contact&DataFilter=" + Uri.EscapeDataString("WM16_Email='" + email + "'")));
            }
        }

        [Fact]
        public void AnthemPageMethods_ReturnAProductFormattedByItsTemplate_AndItsVariants()
        {
            using (Browser site = new Browser())
            {
                // The arguments are object name, id and template file.
                Dictionary<string, object> reply = anthem(site, "/cz/o-nas.html", "Ajax_GetFormatedObject", "[\"WM05_Catalog\",7011,\"Product.html\"]");
                Assert.Null(reply["error"]);
                Assert.Contains("<div class=\"product\" id=\"product7011\"><h2>Horská přilba Skála</h2><p>Přilba pro horská kola.</p>", (string)reply["value"]);

                // The variants come back keyed by id as a string, each formatted by the {Title}
                // template.
                reply = anthem(site, "/cz/o-nas.html", "Ajax_InvokeCMSModule", "[\"GetProductVariants\",7010,\"{Title}\"]");
                Assert.Null(reply["error"]);
                Assert.Equal("Rám 19\"", ((Dictionary<string, object>)reply["value"])["7016"]);
            }
        }

        [Fact]
        public void ExcelExport_OpensAsASheetOfTheProducts_AndItsImportUpdatesAndAddsThem()
        {
            using (Browser site = new Browser())
            {
                // the editors' export link and import button (content/cz/templates/ProductsExcel.html), fetched by the page's script
                string html = (string)anthem(site, "/cz/uvod.html", "Ajax_GetFormatedTemplate", "[\"ProductsExcel.html\",\"\"]")["value"];
                Match[] postbacks = Regex.Matches(html, "__doPostBack\\('([^']*)','([^']*)'\\)").Cast<Match>().ToArray();
                // The helper builds the event target and argument of postback i. No other page
                // field is posted.
                Func<int, Dictionary<string, string>> postback = i => new Dictionary<string, string> {
                    { "__EVENTTARGET", postbacks[i].Groups[1].Value }, { "__EVENTARGUMENT", postbacks[i].Groups[2].Value } };

                // Excel opens the export, an HTML table, as a sheet: the columns' titles, then a row for each product
                string export = site.Post("/cz/uvod.html", postback(0));
                // Only td cells are read, so the header row must use td as well for rows[0] to
                // hold the titles.
                List<string[]> rows = Regex.Matches(export, "<tr[^>]*>(.*?)</tr>", RegexOptions.Singleline).Cast<Match>()
                    .Select(r => Regex.Matches(r.Groups[1].Value, "<td>(.*?)</td>").Cast<Match>().Select(c => WebUtility.HtmlDecode(c.Groups[1].Value)).ToArray()).ToList();
                Assert.Equal(new[] { "Kód", "Název", "Cena s DPH" }, rows[0]);
                Assert.Contains(new[] { "PRILBA-01", "Horská přilba Skála", "1210" }, rows);

                // the editor saves the sheet as .xlsx with a new price of the helmet and one more product, and imports it
                rows = rows.Select(r => r[0] == "PRILBA-01" ? new[] { r[0], r[1], "1300" } : r).ToList();
                rows.Add(new[] { "ZVONEK-01", "Zvonek na kolo", "150" });
                byte[] xlsx;
                using (ExcelPackage package = new ExcelPackage())
                {
                    ExcelWorksheet sheet = package.Workbook.Worksheets.Add("export");
                    // OfficeOpenXml cells are 1-based, and every value, prices included, is
                    // written as a string.
                    for (int i = 0; i < rows.Count; i++)
                        for (int j = 0; j < 3; j++)
                            sheet.Cells[i + 1, j + 1].Value = rows[i][j];
                    xlsx = package.GetAsByteArray();
                }
                // The workbook is uploaded as the field productsFile together with the import
                // button's postback.
                site.PostFile("/cz/uvod.html", postback(1), "productsFile", "export.xlsx", xlsx);
                Assert.Equal(HttpStatusCode.OK, site.Status);

                // The in filter and the sort on code read back just the two products, the helmet
                // first.
                string products = getObject("ObjectName=WM05_Catalog&DataSort=WM05_Code&DataFilter=" + Uri.EscapeDataString("WM05_Code in ('PRILBA-01','ZVONEK-01')")
                    + "&DataFormat=" + Uri.EscapeDataString("{Code}|{Name}|{PriceWithTax}|{ModuleKey}"));
                Assert.Contains("'count' : 2,", products);
                // The helmet's price changed to 1300 and the new product was added under module
                // key catalog.
                Assert.Contains("'ToString' : 'PRILBA-01|Horská přilba Skála|1300|catalog' }", products);
                Assert.Contains("'ToString' : 'ZVONEK-01|Zvonek na kolo|150|catalog' }", products);
            }
        }

        [Fact]
        public void CallModule_IsRefusedWithoutItsMac_AndDoneWithIt()
        {
            using (Browser site = new Browser())
            {
                string call = "/CMSSystem.aspx?cm_action=callmodule&func=RemoveOrderItem&params=7032";
                // The call has no MAC and is answered with status 500, and order 7030 keeps its
                // two lines.
                site.Get(call);
                Assert.Equal(HttpStatusCode.InternalServerError, site.Status);
                Assert.Contains("'count' : 2,", getObject("ObjectName=WM08_OrderProduct&DataFilter=WM08_WM07_id=7030"));

                // The same call passed through GetSecureReqest is accepted. The line is removed,
                // and the order total becomes 12100.
                site.Get(StormCMSSystem.GetSecureReqest(call));
                Assert.Equal(HttpStatusCode.OK, site.Status);
                Assert.Contains("'count' : 1,", getObject("ObjectName=WM08_OrderProduct&DataFilter=WM08_WM07_id=7030"));
                Assert.Contains("'WM07_PriceWithTax' : '12100',", getObject("ObjectName=WM07_Order&ObjectId=7030"));
            }
        }
    }
}
