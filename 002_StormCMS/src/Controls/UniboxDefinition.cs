/*
 * Holds one box definition: template name, caption, object name, object module key and edit
 * caption. It can be built empty and filled through properties, from constructor arguments, or
 * from an XML element.
 */
namespace StormCMS.Controls {
	using System;
	using System.Xml.Linq;

	public class UniboxDefinition {
		public string EditCaption {
			get { return editCaption; }
			set { editCaption = value; }
		}

		public string ObjectModuleKey {
			get { return objectModuleKey; }
			set { objectModuleKey = value; }
		}

		public string ObjectName {
			get { return objectName; }
			set { objectName = value; }
		}

		public string Caption {
			get { return caption; }
			set { caption = value; }
		}

		public string TemplateName {
			get { return templateName; }
			set { templateName = value; }
		}

		string templateName;
		string caption;
		string objectName = "";
		string objectModuleKey = "";
		string editCaption = "Edit";

		public UniboxDefinition(string templateName, string caption) {
			this.templateName = templateName;
			this.caption = caption;
		}

		public UniboxDefinition() { }

		public UniboxDefinition(string templateName, string caption, string objectName, string objectModuleKey) {
			this.templateName = templateName;
			this.caption = caption;
			this.objectName = objectName;
			this.objectModuleKey = objectModuleKey;
		}

		/// <summary>
		/// TemplateName, Caption, ObjectName and ObjectModuleKey must be present, since a missing
		/// attribute makes Attribute return null and .Value throw; EditCaption is optional and
		/// otherwise stays "Edit".
		/// </summary>
		public UniboxDefinition(XElement e) {
			templateName = e.Attribute("TemplateName").Value;
			caption = e.Attribute("Caption").Value;
			objectName = e.Attribute("ObjectName").Value;
			objectModuleKey = e.Attribute("ObjectModuleKey").Value;
			if (e.Attribute("EditCaption") != null) {
				editCaption = e.Attribute("EditCaption").Value;
			}
		}
	}
}
