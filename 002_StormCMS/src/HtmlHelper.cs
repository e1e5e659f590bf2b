using System;
using DynamicObjects;

namespace StormCMS
{
    /// <summary>
    /// Helper pro vytvareni objektu pro editory
    /// </summary>
    public class HtmlHelper
    {
        /// <summary>
        /// Vráti vstupní objekt
        /// </summary>
        /// <param name="id">ID na vystupu</param>
        /// <param name="type">Typ HTML vstupu</param>
        /// <param name="classname">Jméno classy</param>
        /// <returns>Vraci UITypeEditor -> tedy objekt s možností nastavení hodnot nebo System.Web.UI.WebControls.WebControl.</returns>
        public static System.Web.UI.Control CreateHtmlInput(string id, string type, string classname)
        {
            System.Web.UI.HtmlControls.HtmlControl result = null;
            switch (type.ToLower())
            {
                case "text":
                    result = new System.Web.UI.HtmlControls.HtmlInputText();
                    break;
                case "hidden":
                    result = new System.Web.UI.HtmlControls.HtmlInputHidden();
                    break;
                case "checkbox":
                    result = new System.Web.UI.HtmlControls.HtmlInputCheckBox();
                    break;
                default:
                    throw new Exception(string.Format("Neznámý typ '{0}' pro HtmlHelper.CreateHtmlInput", type));
            }

            // A null or empty id or classname leaves the control without an ID or class attribute.
            if (!String.IsNullOrEmpty(id))
            {
                result.ID = id;
            }

            if (!String.IsNullOrEmpty(classname))
            {
                result.Attributes.Add("class", classname);
            }

            return result;
        }
    }
}
