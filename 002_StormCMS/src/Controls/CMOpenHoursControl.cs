/*
 * Edits opening hours per row as a table of from/to pickers and keeps them as XML in XmlValue.
 * createControl seeds one OpenHourItem per entry in Rows, merges the stored XML into them with
 * ParseXML, and renders each row through the item template as select lists or text inputs.
 * OnPreRender registers the control for postback data, so LoadPostData later reads the posted
 * fields back into the same items dictionary. It then rebuilds the XML with CreateXML and reports
 * a change when the result differs from XmlValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using DynamicObjects;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Collections.Specialized;

namespace StormCMS.Controls {
	/// <summary>
	/// Inner content of the control's markup is assigned to RowsDefinition rather than parsed as
	/// child controls.
	/// </summary>
	[ParseChildren(true, "RowsDefinition"), PersistChildren(false)]
	public class CMOpenHoursControl : ModuleControl, IPostBackDataHandler {

		/// <summary>
		/// Holds the from/to times of one row, one slot per interval index below Size; Defined
		/// tracks whether any slot is nonzero, and CreateXML writes only defined items.
		/// </summary>
		public class OpenHourItem {

			private bool defined;
			public bool Defined {
				get { return defined; }
				set { defined = value; }
			}

			private int size = 1;
			public int Size {
				get { return size; }
				set { size = value; }
			}

			private DictionaryIndexer<int, TimeSpan> fromList = new DictionaryIndexer<int, TimeSpan>();
			public DictionaryIndexer<int, TimeSpan> FromTime { get { return fromList; } }

			private DictionaryIndexer<int, TimeSpan> toList = new DictionaryIndexer<int, TimeSpan>();
			public DictionaryIndexer<int, TimeSpan> ToTime { get { return toList; } }

			public OpenHourItem() {
				fromList.OnValueChange += new EventHandler<DictionaryIndexer<int,
					TimeSpan>.DictionaryIndexerChangeEventArgs>(onValueChange);
				toList.OnValueChange += new EventHandler<DictionaryIndexer<int,
					TimeSpan>.DictionaryIndexerChangeEventArgs>(onValueChange);
			}

			/// <summary>
			/// A nonzero new value sets Defined at once; a zero value rescans slots 0 to Size-1 of
			/// both lists and clears Defined only when every one of them is zero.
			/// </summary>
			private void onValueChange(object sender, DictionaryIndexer<int, TimeSpan>.DictionaryIndexerChangeEventArgs e) {
				if (e.NewValue != TimeSpan.FromTicks(0)) {
					defined = true;
					return;
				}

				for (int i = 0; i < size; i++) {
					if (fromList[i] != TimeSpan.FromTicks(0)) {
						defined = true;
						return;
					}

					if (toList[i] != TimeSpan.FromTicks(0)) {
						defined = true;
						return;
					}
				}

				defined = false;
			}

			public OpenHourItem(int size)
				: this() {
				this.size = size;
			}
		}

		/// <summary>
		/// Maps row id to its item. It is rebuilt on every createControl, and LoadPostData reads
		/// only the rows present here.
		/// </summary>
		private Dictionary<string, OpenHourItem> items = new Dictionary<string, OpenHourItem>();

		/// <summary>
		/// Load datetime text boxes from XML
		/// </summary>
		public static Dictionary<string, OpenHourItem> ParseXML(string xml) {
			Dictionary<string, OpenHourItem> res = new Dictionary<string, OpenHourItem>();
			ParseXML(xml, res);
			return res;
		}

		/// <summary>
		/// In case of special ordering given by theri format, we still
		/// need to store ordering by numbers
		/// </summary>
		List<string> rows = new List<string>();

		[PersistenceMode(PersistenceMode.InnerDefaultProperty)]
		public List<string> Rows { get { return rows; } set { rows = value; } }

		/// <summary>
		/// Rows are joined with a trailing semicolon; setting splits on ';' and drops empty pieces,
		/// so "1;2;;3" gives three rows and reads back as "1;2;3;".
		/// </summary>
		public string RowsDefinition {
			get {
				string res = "";
				foreach (string srow in this.Rows) {
					res += srow + ";";
				}
				return res;
			}
			set {
				rows.Clear();
				rows.AddRange(value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
			}
		}

		/// <summary>
		/// Text that TimeSpan cannot parse yields zero. "1.00:00:00" is how a 24-hour span is
		/// written by CreateXML, and it is mapped back to one day explicitly.
		/// </summary>
		private static TimeSpan parseTimeSpan(string src) {
			
			TimeSpan result = new TimeSpan(0);
			if (src == "1.00:00:00")
				result = new TimeSpan(1, 0, 0, 0);
			else
				TimeSpan.TryParse(src, out result);
			return result;
		}

		public static void ParseXML(string xml, Dictionary<string, OpenHourItem> openHourItems) {
			// Merges into the given dictionary: rows already present keep their item and Size,
			// others are added with Size 1. Element names are matched case-insensitively, and
			// From/To without an Index attribute fill slot 0. An OpenHour element without a RowId
			// attribute throws.
			foreach (XElement oh in XDocument.Parse(xml).Descendants("OpenHour")) {
				string rowId = oh.Attribute("RowId").Value;
				OpenHourItem openHourItem = null;
				if (openHourItems.ContainsKey(rowId)) {
					openHourItem = openHourItems[rowId];
				} else {
					openHourItem = new OpenHourItem();
					openHourItems.Add(rowId, openHourItem);
				}

				foreach (XElement ohElement in oh.Elements()) {
					if (ohElement.Name.ToString().ToLower() == "from") {
						if (ohElement.Attribute("Index") != null)
							openHourItem.FromTime[Convert.ToInt32(ohElement.Attribute("Index").Value)]
								= parseTimeSpan(ohElement.Value);
						else
							openHourItem.FromTime[0] = parseTimeSpan(ohElement.Value);
					}

					if (ohElement.Name.ToString().ToLower() == "to") {
						if (ohElement.Attribute("Index") != null)
							openHourItem.ToTime[Convert.ToInt32(ohElement.Attribute("Index").Value)]
								= parseTimeSpan(ohElement.Value);
						else
							openHourItem.ToTime[0] = parseTimeSpan(ohElement.Value);
					}
				}
			}
		}

		/// <summary>
		/// Hours come from TotalHours, so a full day prints as "24:00" rather than "00:00", and 26
		/// hours as "26:00".
		/// </summary>
		public static string FormatHours(TimeSpan ts) {
			return String.Format("{0:00}:{1:00}", (int)ts.TotalHours, ts.Minutes);
		}

		public static string CreateXML(Dictionary<string, OpenHourItem> openHourItems) {
			XDocument xDoc = new XDocument();
			XElement root = new XElement("OpenHourValue");
			xDoc.Add(root);
			foreach (KeyValuePair<string, OpenHourItem> kvp in openHourItems) {
				if (kvp.Value.Defined) {
					var oh = new XElement("OpenHour",
						new XAttribute("RowId", kvp.Key)
					);
					root.Add(oh);
					// Items with Size 1 are written without Index attributes, which ParseXML reads
					// back into slot 0.
					if (kvp.Value.Size > 1) {
						for (int i = 0; i < kvp.Value.Size; i++) {
							oh.Add(new XElement("From", new XAttribute("Index", i), kvp.Value.FromTime[i].ToString()));
							oh.Add(new XElement("To", new XAttribute("Index", i), kvp.Value.ToTime[i].ToString()));
						}
					} else {
						oh.Add(new XElement("From", kvp.Value.FromTime[0].ToString()));
						oh.Add(new XElement("To", kvp.Value.ToTime[0].ToString()));
					}
				}
			}

			return xDoc.ToString();
		}

		[ViewStateField]
		public string XmlValue { get { return xmlValue; } set { xmlValue = value; } }
		private string xmlValue = "";

		private int intervalsCount = 1;
		public int IntervalsCount {
			get { return intervalsCount; }
			// The default item template depends on the interval count, so it is rebuilt on every
			// set.
			set {
				intervalsCount = value;
				createDefaultItemTemplate();
			}
		}

		private string dayFormat = "ddd";
		public string DayFormat { get { return dayFormat; } set { dayFormat = value; } }

		private int dropDownInterval = 30;
		/// <summary>
		/// Interval in minutes or zero if dropdown list shoud be replaced by textboxes
		/// </summary>
		public int DropDownInterval { get { return dropDownInterval; } set { dropDownInterval = value; } }

		public CMOpenHoursControl()
			: base() {
			createDefaultItemTemplate();
		}

		/// <summary>
		/// Builds one table row with a title cell and a from/to cell pair per interval. Doubled
		/// braces in AppendFormat emit single ones, so for one interval the placeholders are
		/// {title}, {from_0} and {to_0}, with {rowid} in the cell classes.
		/// </summary>
		private void createDefaultItemTemplate() {

			StringBuilder sb = new StringBuilder();
			sb.Append("<tr><td class=\"day\">{title}</td>");
			for (int i = 0; i < intervalsCount; i++) {
				sb.AppendFormat("<td class=\"from from-{{rowid}}\">{{from_{0}", i);
				sb.AppendFormat("}}</td><td class=\"to to-{{rowid}}\">{{to_{0}", i);
				sb.Append("}</td>");
			}
			sb.Append("</tr>");

			this.defaultItemTemplate = sb.ToString();
		}

		protected override string getDefaultTemplate(DObject obj) {
			return "<table>" + Environment.NewLine +
				"	{Items}" + Environment.NewLine +
				"</table>" + Environment.NewLine;
		}

		protected override void createControl() {
			string templateTag = "openhoursItems";

			Control control = createMainTemplateControl(null, ref templateTag, new string[] { }, new object[] { });
			if (control != null) {
				Controls.Add(control);

				Control items = StormCMSSystem.FindControlFullRecursive(control, templateTag);

				// When no control with this tag is found, no rows are rendered and items keeps its
				// previous content.
				if (items != null) {
					this.items.Clear();
					foreach (string s in Rows)
						this.items.Add(s, new OpenHourItem(this.IntervalsCount));

					if (!String.IsNullOrEmpty(xmlValue)) {
						// Stored XML may arrive HTML-encoded; if parsing fails it is decoded and
						// parsed again, and a second failure propagates.
						try {
							ParseXML(xmlValue, this.items);
						} catch {
							ParseXML(System.Web.HttpUtility.HtmlDecode(xmlValue), this.items);
						}
					}

					foreach (KeyValuePair<string, OpenHourItem> kvp in this.items) {

						string title = kvp.Key;
						// Row ids 1 to 7 are shown as day names: the base date makes 1 a Monday
						// and 7 a Sunday, formatted with DayFormat and the system culture. Other
						// ids are shown as written.
						if (Regex.IsMatch(title, @"^[1-7]$")) {
							DateTime dt = new DateTime(2012, 6, 3 + Convert.ToInt32(title));
							title = dt.ToString(this.dayFormat, StormCMSSystem.Culture);
						}

						// Slots 0 to 2*IntervalsCount-1 hold from_i/to_i pairs, followed by title,
						// item and rowid; with two intervals that is from_0, to_0, from_1, to_1,
						// title, item, rowid in seven slots.
						string[] tags = new string[2 * IntervalsCount + 3];
						object[] values = new object[2 * IntervalsCount + 3];
						tags[2 * IntervalsCount] = "title";
						values[2 * IntervalsCount] = title;
						tags[2 * IntervalsCount + 1] = "item";
						values[2 * IntervalsCount + 1] = kvp.Value;
						tags[2 * IntervalsCount + 2] = "rowid";
						string controlId = StormCMSSystem.GetControlId(kvp.Key);
						values[2 * IntervalsCount + 2] = controlId;
						for (int i = 0; i < this.IntervalsCount; i++) {
							string dropDownValue = "";
							if (this.dropDownInterval > 0) {
								StringBuilder sb = new StringBuilder();
								// Lists times from 00:00 to 24:00 inclusive in DropDownInterval
								// steps, 49 options for 30 minutes; the option equal to the stored
								// time is preselected, so a stored time off the grid selects none.
								for (TimeSpan time = new TimeSpan(0, 0, 0); time <= new TimeSpan(24, 0, 0); time = time.Add(new TimeSpan(0, this.dropDownInterval, 0))) {
									if (time == kvp.Value.FromTime[i])
										sb.AppendFormat("<option selected=\"selected\">{0}</option>", FormatHours(time));
									else
										sb.AppendFormat("<option>{0}</option>", FormatHours(time));
								}
								dropDownValue = sb.ToString();
							}

							tags[2 * i] = String.Format("from_{0}", i);
							if (this.dropDownInterval > 0) {
								values[2 * i] = String.Format(@"<select runat=""server"" id=""openHourEdit_from_{0}_{1}"">{2}</select>",
									controlId, i, dropDownValue);
							} else {
								// With DropDownInterval zero or less, plain text inputs show the
								// TimeSpan's default text, such as 08:30:00.
								values[2 * i] = String.Format(@"<input type=""text"" value=""{2}"" runat=""server"" id=""openHourEdit_from_{0}_{1}"" />",
								   controlId, i, kvp.Value.FromTime[i]);
							}

							if (this.dropDownInterval > 0) {
								StringBuilder sb = new StringBuilder();
								for (TimeSpan time = new TimeSpan(0, 0, 0); time <= new TimeSpan(24, 0, 0); time = time.Add(new TimeSpan(0, this.dropDownInterval, 0))) {
									if (time == kvp.Value.ToTime[i])
										sb.AppendFormat("<option selected=\"selected\">{0}</option>", FormatHours(time));
									else
										sb.AppendFormat("<option>{0}</option>", FormatHours(time));
								}
								dropDownValue = sb.ToString();
							}

							tags[2 * i + 1] = String.Format("to_{0}", i);
							if (this.dropDownInterval > 0) {
								values[2 * i + 1] = String.Format(@"<select runat=""server"" id=""openHourEdit_to_{0}_{1}"">{2}</select>",
									controlId, i, dropDownValue);
							} else {
								values[2 * i + 1] = String.Format(@"<input type=""text"" value=""{2}"" runat=""server"" id=""openHourEdit_to_{0}_{1}"" />",
								   controlId, i, kvp.Value.ToTime[i]);
							}
						}

						control = createTemplateControl(
							getTemplateContent(ItemTemplate, this.defaultItemTemplate, itemTemplateFile),
							null, ref templateTag, tags, values);

						if (control != null) {
							// Each rendered row is appended to the container found under the
							// template tag.
							items.Controls.Add(control);
						}
					}
				}
			}
		}

		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
		}

		protected override void OnPreRender(EventArgs e) {
			base.OnPreRender(e);

			// Without this registration LoadPostData would not be called, since no posted field is
			// named after the control itself.
			Page.RegisterRequiresPostBack(this);
		}

		public bool LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection) {
			foreach (KeyValuePair<string, OpenHourItem> kvp in this.items) {
				string controlId = StormCMSSystem.GetControlId(kvp.Key);
				for (int i = 0; i < this.intervalsCount; i++) {
					// Keys are the postDataKey, a '$' and the element id written into the row
					// markup by createControl.
					string key = String.Format("{2}$openHourEdit_from_{0}_{1}", controlId, i, postDataKey);
					if (postCollection[key] != null) {
						// TimeSpan parsing rejects "24:00", so it is mapped by hand; other invalid
						// text yields zero.
						kvp.Value.FromTime[i] = postCollection[key] == "24:00" ? new TimeSpan(24, 0, 0) : parseTimeSpan(postCollection[key]);
					}
					key = String.Format("{2}$openHourEdit_to_{0}_{1}", controlId, i, postDataKey);
					if (postCollection[key] != null) {
						kvp.Value.ToTime[i] = postCollection[key] == "24:00" ? new TimeSpan(24, 0, 0) : parseTimeSpan(postCollection[key]);
					}
				}
			}

			string xml = CreateXML(this.items);
			// Returning true tells the page the value changed; RaisePostDataChangedEvent does
			// nothing with it.
			if (!xml.Equals(xmlValue)) {
				xmlValue = xml;
				return true;
			} else
				return false;
		}

		public void RaisePostDataChangedEvent() {
		}
	}
}
