/*
 * Answers resource requests by action name, compared without case. "res_captcha" writes the
 * captcha image for the request's "key" value as JPEG; any other action gets an HTML message
 * naming it, still with status 200, and the method returns false.
 */
using System;
using System.Web;
using PM10_StormCMS;

namespace StormCMS
{
    public class ResorcesHandler
    {
        public static bool ProcessRequestStatic(string action, HttpContext context)
        {
            string name = action.ToLower();
            if (name == "res_captcha")
            {
                var img = StormCMSSystem.GetCaptchaImage(context.Request["key"]);
                context.Response.Clear();
                context.Response.ContentType = "image/jpeg";
                img.Save(context.Response.OutputStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                context.Response.StatusCode = 200;
                context.Response.End();
            }
            else
            {
                context.Response.Clear();
                context.Response.ContentType = "text/html; charset=utf-8;";
                context.Response.StatusCode = 200;
                // The action is HTML-encoded before it is echoed into the page.
                context.Response.Write("Neplatný typ akce pro resource: '" + HttpUtility.HtmlEncode(action) + "'");
                context.Response.End();
                return false;
            }
            return true;
        }

        public ResorcesHandler()
        {
        }
    }
}
