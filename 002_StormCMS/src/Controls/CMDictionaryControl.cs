/*
 * Shows one localized text for moduleKey. CMSHelper.GetDictionary is asked first, and any answer
 * other than "#" followed by the key is emitted as literal text and ends rendering. Otherwise the
 * first WM11_Dictionary row for the key and current language fills the template; without such a
 * row, a span shows the raw key. Editors get an edit link for the row, or a new-row link preset
 * with the key and language.
 */
using System;
using System.Linq;
using DynamicObjects;
using System.Web.UI;

namespace StormCMS.Controls
{
	public class CMDictionaryControl : ModuleControl
	{
        private string tagName = "span";
        public string TagName
        {
            get { return tagName; }
            set { tagName = value; }
        }

        public CMDictionaryControl()
        {
            editItemTagName = "span";
        }
        
        protected override string getDefaultTemplate(DObject obj)
		{
            // The default NVelocity template wraps the row's Text in the element named by TagName
            // and puts the {ItemEdit} marker before it.
            return "##!NVelocity\r\n<" + tagName + " runat=\"server\">\r\n\t{ItemEdit}\r\n\t$obj.Text.AsStringN\r\n</" + tagName + ">";
		}
		
		protected override void createControl()
		{
            string dictionary = CMSHelper.GetDictionary(moduleKey);
            // The reply "#" plus the key means "not found"; any other reply, even an empty one, is
            // written out as is.
            if (dictionary != "#" + moduleKey)
            {
                this.Controls.Add(new LiteralControl(dictionary));
                return;
            }

            ISelect items = Binder["WM11_Dictionary"].Where("WM11_ModuleKey='" + moduleKey + "' AND WM11_Localization='" + StormCMSSystem.Language +"'");
            String itemCounterName = "";
            Control dictionaryControl;
            DObject dictionaryObj = null;
            if (items.Objects.Count > 0)
            {
                dictionaryObj = items.Objects[0];
            }

            if (dictionaryObj != null)
            {
                dictionaryControl = createMainTemplateControl(dictionaryObj, ref itemCounterName);
            }
            else
            {
                dictionaryControl = new System.Web.UI.HtmlControls.HtmlGenericControl("span");
                ((System.Web.UI.HtmlControls.HtmlGenericControl)dictionaryControl).InnerHtml = moduleKey;
            }
			this.Controls.Add(dictionaryControl);
			
			// Rights are checked even when no row exists, so editors can create the missing entry
			// for this key and language.
			if (HasEditorRights(dictionaryObj, "WM11_Dictionary"))
			{
                if (dictionaryObj != null)
                {
                    createItemEdit(dictionaryControl, "dictionaryItemEdit_" + dictionaryObj.PrimaryKey, getDetailHref("WM11_Dictionary", dictionaryObj.PrimaryKey.ToString(), ""));
                }
                else
                {
                    createItemEdit(dictionaryControl, "dictionaryItemEdit_" + this.UniqueID, getDetailHref("WM11_Dictionary", "-1", "ModuleKey=" + moduleKey + ";Localization=" + StormCMSSystem.Language));
                }
			}
		}

    }
}
