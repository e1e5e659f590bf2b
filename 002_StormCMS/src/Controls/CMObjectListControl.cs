using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using DynamicObjects;

namespace StormCMS.Controls {
	/// <summary>
	/// Control listing of DynamicObjects
	/// </summary>
	public class CMObjectListControl : ModuleControl {

		/// <summary>
		/// Main query
		/// </summary>
		ISelect dataSel;

		/// <summary>
		/// Query given to the constructor; it replaces the query built from ObjectName
		/// </summary>
		ISelect cmSelect;

		private string objectName = "";
		/// <summary>
		/// Name of the object
		/// </summary>
		public string ObjectName {
			get { return objectName; }
			set { objectName = value; }
		}

		/// <summary>
		/// Main query
		/// </summary>
		public ISelect Select { get { return dataSel; } }

		/// <summary>
		/// Constructor
		/// </summary>
		public CMObjectListControl() {

		}

		/// <summary>
		/// Constructor accepting a query
		/// </summary>
		/// <param name="s"></param>
		public CMObjectListControl(ISelect s) {
			this.cmSelect = s;
		}

		/// <summary>
		/// Creates the content
		/// </summary>
		protected override void createControl() {

			string templateTag = "objectlistItems";

			// A query passed to the constructor replaces the default one, so ObjectName filtering
			// and getSelect are skipped.
			if (this.cmSelect == null) {
				dataSel = Binder[objectName];
				// With a module key, only items of this module are listed; the column name is
				// built from the definition prefix.
				if (moduleKey != "")
					dataSel = dataSel.Where(dataSel.Definition.Prefix + "ModuleKey={0}", moduleKey);

				dataSel = getSelect(dataSel, "");
			} else {
				dataSel = this.cmSelect;
			}

			IEnumerable<DObject> dataObjects = optimizeMemory(dataSel);
			// An empty list hides the parent container; the loop below then adds nothing.
			if (!dataObjects.Any()) {
				Controls.Add(new LiteralControl("<!-- CMObjectListControl -->"));
				HideParent();
			}

			// The 1-based position is passed to the template as the "index" tag.
			int index = 1;
			foreach (DObject o in dataObjects) {
				setSEO(o);

				Control control = createMainTemplateControl(o, ref templateTag,
					new string[] { "index" }, new object[] { index });
				if (control != null) {
					Controls.Add(control);

					if (HasEditorRights(o, objectName)) {
						createItemEdit(control, objectName + "ItemEdit_" + o.PrimaryKey, getDetailHref(objectName, o.PrimaryKey.ToString(), ""));
					}
				}
				index++;
			}
		}
	}
}
