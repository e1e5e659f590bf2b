/*
 * Holds a MenuId setting, default -1, but renders nothing: its default template is empty and
 * createControl adds no child controls.
 */
using System.Web.UI;
using StormCMS;
using DynamicObjects;

namespace StormCMS.Controls
{
    public class CMMenuSelectControl : ModuleControl
    {
        string menuId = "-1";
        public string MenuId
        {
            get { return menuId; }
            set { menuId = value; }
        }

        public CMMenuSelectControl()
            : base()
        {
        }

        protected override string getDefaultTemplate(DObject obj)
        {
            return "";
        }

        protected override void createControl()
        {
        }
    }
}
