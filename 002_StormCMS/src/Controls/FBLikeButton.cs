/*
 * Renders a Facebook Like button as an iframe whose query string is filled from the control's
 * properties. Render asks GetFaceBookIFrame for a div wrapping the iframe markup. That method
 * first runs ValidateSettings, then maps each enum to the string Facebook expects through
 * GetLayout, GetAction and GetColorScheme, and URL-encodes Url. The div is rendered into a string,
 * and the string is written out only when it is non-empty.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;

namespace StormCMS.Controls
{
    public enum LikeButtonLayout { Standard, ButtonCount, BoxCount }
    public enum LikeButtonVerb { Like, Recommend }
    public enum LikeButtonColorScheme { Light, Dark }
   
    public class FBLikeButton : System.Web.UI.Control, INamingContainer
    {
        //poskytuje HTML kód pro Like button
        const string FaceBookIFrame = "<iframe src=\"http://www.facebook.com/plugins/like.php?href={0}&amp;layout={1}&amp;show_faces={2}&amp;width={3}&amp;action={4}&amp;colorscheme={5}&amp;height={6}\" scrolling=\"no\" frameborder=\"0\" style=\"border:none; overflow:hidden; width:{7}px; height:{8}px;\" ></iframe>";

        /// <summary>
        /// Defaults give a standard light layout 450 pixels wide, with faces shown and the like
        /// verb; Url and RefTag stay null until set.
        /// </summary>
        public FBLikeButton()
        {
            Layout = LikeButtonLayout.Standard;
            ColorScheme = LikeButtonColorScheme.Light;
            Width = 450;
            ShowFaces = true;
            Verb = LikeButtonVerb.Like;
        }
        #region Properties
        public string Url { get; set; }
        public int Width { get; set; }
        public LikeButtonLayout Layout { get; set; }
        public LikeButtonVerb Verb { get; set; }
        public LikeButtonColorScheme ColorScheme { get; set; }
        public bool ShowFaces { get; set; }
        public string RefTag { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Any exception while building or rendering the iframe is swallowed and leaves html empty,
        /// so the control then writes nothing instead of failing the page.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            string html = string.Empty;
            try
            {
                HtmlGenericControl control = GetFaceBookIFrame();
                  if (control != null)
                  {
                StringWriter sWriter = new StringWriter();
                control.RenderControl(new HtmlTextWriter(sWriter));
                html = sWriter.ToString();
                  }
            }
            catch (Exception)
            {
            }
            if (!string.IsNullOrEmpty(html))
                writer.Write(html);
        }

        /// <summary>
        /// Widths of 50 or less are replaced by 450 before the markup is built, so Width 40 becomes
        /// 450 while Width 51 is kept. The property itself is overwritten.
        /// </summary>
        private void ValidateSettings()
        {
            if (Width <= 50)
            {
                Width = 450;             
            }
        }

        //dokončí konstrukci iframu
       private HtmlGenericControl GetFaceBookIFrame()
        {
            ValidateSettings();
            HtmlGenericControl control = new HtmlGenericControl("div");
            LiteralControl iFrame = new LiteralControl();
            // Placeholders 3 and 7 both take Width, and 6 and 8 take the fixed height of 35, so
            // the iframe's query size matches its style size.
            iFrame.Text = string.Format(FaceBookIFrame, GetUrl(), GetLayout(), ShowFaces ? "true" : "false", Width, GetAction(), GetColorScheme(), 35, Width, 35, "true");
            control.Controls.Add(iFrame);
            return control;
        }

        //vrací URL hledané stránky
        private string GetUrl()
        {
            // Encoded so the page address can sit inside the href query parameter without its own
            // ? and & splitting the outer query.
            return HttpUtility.UrlEncode(Url);
        }

        //vrací layout (integer to string)
        private string GetLayout()
        {
            // Any value not matched, including Standard, falls back to standard.
            switch (Layout)
            {
                case LikeButtonLayout.ButtonCount:
                    return "button_count";
                case LikeButtonLayout.BoxCount:
                    return "box_count";
                default:
                    return "standard";
            }
        }

        //vrací barvu (integer to string)
        private string GetColorScheme()
        {
            switch (ColorScheme)
            {
                case LikeButtonColorScheme.Dark:
                    return "dark";
                default:
                    return "light";
            }
        }

        //vrací akci (integer to string)
        private string GetAction()
        {
            switch (Verb)
            {
                case LikeButtonVerb.Recommend:
                    return "recommend";
                default:
                    return "like";
            }
        }
        #endregion

    }
}
