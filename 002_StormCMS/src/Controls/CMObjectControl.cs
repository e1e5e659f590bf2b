using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using DynamicObjects;

namespace StormCMS.Controls {
	/// <summary>
	/// Control of one DynamicObject
	/// </summary>
	public class CMObjectControl : ModuleControl {
	
		protected DObject obj;

		private string objectName = "";
		/// <summary>
		/// Name of the object
		/// </summary>
		public string ObjectName { get { return objectName; } set { objectName = value; } }

		private int objectId = -1;
		/// <summary>
		/// Id of the object
		/// </summary>
		public int ObjectId { get { return objectId; } set { objectId = value; } }

		private string requestId = "";
		/// <summary>
		/// Name of the request parameter with id of object
		/// </summary>
		public string RequestId { get { return requestId; } set { requestId = value; } }

		/// <summary>
		/// The DynamicObject
		/// </summary>
		public DObject Object { get { return obj; } }

		/// <summary>
		/// Constructor
		/// </summary>
		public CMObjectControl() {

		}

		/// <summary>
		/// Creates the content
		/// </summary>
		protected override void createControl() {
			try {
				// The request parameter is read only when no explicit ObjectId was set; a missing
				// or non-numeric value lands in the catch.
				if (objectId == -1 && requestId != "")
					objectId = Convert.ToInt32(Page.Request[requestId]);
			} catch {
				// Czech text shown when the id parameter cannot be converted; rendering stops
				// here.
				Controls.Add(new LiteralControl("Chybný parametr - ID objektu"));
				return;
			}

			obj = Binder.GetObject(objectName, objectId);
			// The marker comment is emitted even when the object is not found, leaving otherwise
			// empty output.
			Controls.Add(new LiteralControl("<!-- CMObjectControl -->"));
			if (obj != null) {
				setSEO(obj);
				
				Control control = createMainTemplateControl(obj);
				if (control != null) {
					Controls.Add(control);

					// Editor shortcuts are added only for users with rights to this object type,
					// keyed by object name and primary key.
					if (HasEditorRights(obj, objectName)) {
						createItemEdit(control, objectName + "ItemEdit_" + obj.PrimaryKey, getDetailHref(objectName, obj.PrimaryKey.ToString(), ""));
					}
				}
			}
		}
	}
}
