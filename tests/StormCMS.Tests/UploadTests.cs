/*
 * Posts files to the running site and checks what it keeps from them. The helpers post and form
 * send multipart requests through a fresh HttpClient, which carries none of a Browser's cookies.
 * Two tests take the upload control's field name and target from the markup or script of the
 * served page, post a file, then find the saved result on the page. The blueimp tests post
 * straight to CMSSystem.html with cm_action=blueimpupload: one checks that a part without its file
 * is refused with the generic error page, the other that oneonly keeps a repeated name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>Uploads into UploadDir, each file a row of the target object.</summary>
    public class UploadTests
    {
        /// <summary>
        /// Blocks on Result; the status goes out through the parameter and the body is returned
        /// whatever the status is.
        /// </summary>
        static string post(string path, HttpContent content, out HttpStatusCode status)
        {
            using (HttpClient client = new HttpClient())
            {
                HttpResponseMessage response = client.PostAsync(Browser.Root + path, content).Result;
                status = response.StatusCode;
                return response.Content.ReadAsStringAsync().Result;
            }
        }

        /// <summary>
        /// Each field becomes a string part, then the file is added as a part under fileField with
        /// fileName as its file name.
        /// </summary>
        static MultipartFormDataContent form(IDictionary<string, string> fields, string fileField, string fileName, byte[] file)
        {
            MultipartFormDataContent content = new MultipartFormDataContent();
            foreach (KeyValuePair<string, string> f in fields)
                content.Add(new StringContent(f.Value), f.Key);
            content.Add(new ByteArrayContent(file), fileField, fileName);
            return content;
        }

        [Fact]
        public void MultiFileUpload_CreatesARowAndTheFile()
        {
            using (Browser site = new Browser())
            {
                // the gallery's "Přidat více fotek" (its pictures at most 400x300): the upload control posting to CMSSystem.aspx?cm_action=uploadImage
                site.LogIn("admin", "admin");
                // HtmlDecode turns entities in the href into plain characters; new Uri needs an
                // absolute URL, so a missing link leaves an empty group and the constructor
                // throws.
                Uri page = new Uri(WebUtility.HtmlDecode(Regex.Match(site.Get("/content/cz/galerie.aspx"), "href='([^']+)'>Přidat více fotek<").Groups[1].Value));
                string html = WebUtility.HtmlDecode(site.Get(page.AbsoluteUri));
                // Captures the form-data field name and the POST target that the page's script
                // uses for each chosen file.
                Match upload = Regex.Match(html, "d.append\\(\"([^\"]+)\",f.files\\[i\\]\\);var x=new XMLHttpRequest\\(\\);x.open\\('POST',\"([^\"]+)\"\\)");
                Assert.True(upload.Success, html);

                HttpStatusCode status;
                // The target is resolved against the page in case it is relative; only
                // PathAndQuery is kept because post puts Browser.Root in front.
                post(new Uri(page, upload.Groups[2].Value).PathAndQuery, form(new Dictionary<string, string>(), upload.Groups[1].Value, "nahrana-fotka.jpg",
                    GalleryTests.Download("/images/galerie/mesto.jpg")), out status);
                Assert.Equal(HttpStatusCode.OK, status);

                // the new row in the gallery; its picture, made 400x300 on upload, as the gallery shows it large
                Match row = Regex.Match(site.Get("/content/cz/galerie.aspx"), "<a href=\"([^\"]+)\" rel=\"lightbox\\[galerie\\]\" title=\"nahrana-fotka\">");
                Assert.True(row.Success);
                Assert.Equal(new Size(400, 300), GalleryTests.ImageSize(row.Groups[1].Value));
            }
        }

        [Fact]
        public void BlueImpUpload_OfAChunkWithoutItsFile_IsRefused()
        {
            // A single string part and an X-File-Name header, but no file part.
            MultipartFormDataContent chunk = new MultipartFormDataContent();
            chunk.Add(new StringContent("1"), "part");
            chunk.Headers.Add("X-File-Name", "fotka.jpg");
            HttpStatusCode status;
            string html = post("/CMSSystem.html?cm_action=blueimpupload&key=upload", chunk, out status);
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            // the error page tells a visitor of the error, not its message (that only in debug mode)
            Assert.Contains("Chyba stránky", html);
            // The exception text must not reach a visitor outside debug mode.
            Assert.DoesNotContain("Attempt to upload chunked file containing more than one fragment per request", html);
        }

        [Fact]
        public void BlueImpUpload_OfOneFileOnly_KeepsTheSameNameUploadedAgain()
        {
            using (Browser site = new Browser())
            {
                string upload = "/CMSSystem.html?cm_action=blueimpupload&key=jedna&oneonly=1";
                // Bytes 65 and 66 are "A" and "B"; reading back "B" under the same name shows that
                // the second upload replaced the first.
                site.PostFile(upload, new Dictionary<string, string>(), "files[]", "jedna.txt", new byte[] { 65 });
                site.PostFile(upload, new Dictionary<string, string>(), "files[]", "jedna.txt", new byte[] { 66 });
                Assert.Equal("B", site.Get("/CMSSystem.html?cm_action=blueimpupload&key=jedna&f=jedna.txt"));
            }
        }

        [Fact]
        public void MultiUploadControl_SavesEachUploadedFileAsARow()
        {
            using (Browser site = new Browser())
            {
                string html = site.Get("/content/cz/fotky.aspx");
                Dictionary<string, string> fields = new Dictionary<string, string>();
                // Collects the hidden inputs whether type comes before or after name; an empty
                // value is kept as "".
                foreach (Match hidden in Regex.Matches(html, "<input (?:type=\"hidden\" )?name=\"([^\"]+)\" (?:id=\"[^\"]+\" )?(?:type=\"hidden\" )?value=\"([^\"]*)\""))
                    fields[hidden.Groups[1].Value] = hidden.Groups[2].Value;

                // choosing the files runs the hidden button's callback, which uploads them
                Match upload = Regex.Match(html, "name=\"([^\"]+)\" multiple=\"multiple\" onchange=\"Anthem_FireCallBackEvent\\(&#39;([^&]+)&#39;");
                // The first post is an Anthem callback whose event target is the control named in
                // the file input's onchange.
                fields["Anthem_CallBack"] = "true";
                fields["__EVENTTARGET"] = upload.Groups[2].Value;
                HttpStatusCode status;
                string reply = post("/content/cz/fotky.aspx", form(fields, upload.Groups[1].Value, "navod.txt", new byte[] { 65 }), out status);
                // The callback reply carries the view state as JSON, so the following postback
                // sends the state from after the upload, not the one from the first page.
                fields["__VIEWSTATE"] = Regex.Match(reply, "\"__VIEWSTATE\":\"([^\"]+)\"").Groups[1].Value;

                // the form's button saves the new object and the files
                fields.Remove("Anthem_CallBack");
                // The second post fires SendClick on the photo control with a title filled in.
                fields["__EVENTTARGET"] = "photo";
                fields["__EVENTARGUMENT"] = "SendClick";
                fields["photo$Edit_WM03_Title"] = "Návod";
                Assert.Contains("Děkujeme, fotky jsou uložené.", site.Post("/content/cz/fotky.aspx", fields));
                // The saved file is shown under /files/ as a number with the .txt extension,
                // followed by "#" and the uploaded name.
                Assert.Matches("<img src=\"/files/\\d+\\.txt#navod\\.txt\" alt=\"\\d+\\.txt#navod\\.txt\" />", site.Get("/content/cz/fotky.aspx"));
            }
        }
    }
}
