/*
 * Adds no members; all behaviour is inherited from ModuleControl.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using DynamicObjects;
using System.Web;
using StormCMS;
using StormCMSResources;

namespace StormCMS.Controls {
	public class CMTemplateControl : ModuleControl {

		public CMTemplateControl() {
		}
	}
}
