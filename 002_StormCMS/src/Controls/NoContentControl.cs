/*
 * A Literal that outputs a fixed centered no-result block with an info icon and a Czech message
 * linking back to the home page at /.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using StormCMS;
using DynamicObjects;

namespace StormCMS.Controls
{
    public class NoContentControl : Literal
    {
        public NoContentControl()
            : base()
        {
            this.Text = @"
            <style>
                .no-result{text-align:center;font-size:1.5em;background-color:#FFFFFF; }
            </style>
            <div class=""no-result"">

                <img src=""/AdminStyles/icons/other/Info.png"" alt=""neznámý požadavek"" /><br /> Www stránky nebyly nalezeny, prosím vraťte se na <a href=""/"">Úvodní stranu</a>.

            </div>";
        }
    }
}
