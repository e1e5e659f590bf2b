/*
 * Turns the user-field editors into a search filter. Only fields passing the "WM30_Filter = 1"
 * data filter are shown, every list starts with blankFieldText as a "no filter" choice, and
 * multi-check fields are shown as single-choice lists of power-of-two keys. On rendering, each
 * dropdown is preselected from the value stored under its field id in the URL filter parameter. A
 * "setFilter" postback reads the editors gathered during rendering into an "id=value;" string,
 * URL-encodes it into that parameter and redirects.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Text.RegularExpressions;
using DynamicObjects;
using GlobalLib;
using System.Runtime.InteropServices;
using System.Web.Configuration;

namespace StormCMS.Controls
{
    ///<summary> A container that holds modules</summary>
    public class CMUserFieldsFilterControl : CMUserFieldsControl
    {
        /// <summary>
        /// Name of the query-string parameter that holds the encoded "id=value;" filter string.
        /// </summary>
        private string filterParamName = "productFieldsFilter";
        public string FilterParamName
        {
            get { return filterParamName; }
            set { filterParamName = value; }
        }

        /// <summary>
        /// Filled by createField while the control is built and read by RaisePostBackEvent, so it
        /// only holds editors created in the current request.
        /// </summary>
        private List<EditorDefinition> editors = new List<EditorDefinition>();



        public CMUserFieldsFilterControl()
            : base()
        {
            defaultItemTemplate = @"##!NVelocity
	<div class=""uf-filter-item"">
		{Edit_Value}	</div>";

            // Becomes the first entry of every list through the base createField. On postback a
            // value equal to it, or starting with it plus '|', adds no filter entry.
            blankFieldText = "vše";
            
            dataFilter = "WM30_Filter = 1";
        }

        /// <summary>
        /// Returns "" when the filter parameter is missing or lacks the key. Otherwise the
        /// parameter is URL-decoded and split into a dictionary by StringHelper.
        /// </summary>
        protected string getParam(string name)
        {
            string filterParam = UrlHelper.GetParam(filterParamName);
            if (string.IsNullOrEmpty(filterParam)) return "";

            filterParam = HttpUtility.UrlDecode(filterParam);
            Dictionary<string, string> dictFilter = StringHelper.SplitDictionary(filterParam);
            if (dictFilter.ContainsKey(name)) return dictFilter[name];
            return "";
        }

        /// <summary>
        /// The button posts back with "setFilter", which RaisePostBackEvent turns into the
        /// redirect.
        /// </summary>
        protected override string getDefaultTemplate(DObject obj)
        {
            return @"<div class=""uf-filter-items"">
	<div class=""uf-filter-head""></div>
	<div class=""cleaner""></div>
	
	{Items}
	<input type=""button"" onclick=""" + Page.GetPostBackEventReference(this, "setFilter") + 
@""" class=""fieldfilter-btn"" value=""Filtrovat"" />
	<div class=""cleaner""></div>
</div>";
        }

        protected override Control createField(DObject field, Dictionary<int, int> groups)
        {
            int type = field["Type"].AsInt32N;
            // The field's in-memory Values are replaced by their "key=label" form and type 3 is
            // used, so the base builds a plain ComboBox offering keys such as 1, 2 and 4.
            if (type == 4)
            {
                field["Values"].Value = GetMultiCheckValues(field);
                type = 3;                
            }

            Control fieldHelp = base.createField(field, groups, type);

            Regex reFindId = new Regex(@"Edit_([0-9]*)_.*");
            // Only the first entry of the base fieldEdits list is used as this field's editor.
            if (fieldHelp != null && fieldEdits != null && fieldEdits.Count > 0)
            {
                // Find combobox and set its value !!!!!!
                EditorDefinition ed = fieldEdits[0];
                
                string fieldId = "";
                // If this is a checkbox - only one editor is created and there are several fields defined
                if (ed.Tag != null)
                {
                    fieldId = ed.Tag.ToString();
                }
                else
                {
                    // Takes the digits between "Edit_" and the next '_', e.g. ID
                    // "Edit_12_ValueText" gives "12". The result is cached in Tag for the
                    // postback.
                    fieldId = reFindId.Match(ed.Editor.ID).Groups[1].Value;
                    ed.Tag = fieldId;
                }

                editors.Add(ed);

                // Type select
                if (ed.Editor is DropDownList)
                {
                    DropDownList ddl = (DropDownList)ed.Editor;
                    string paramValue = getParam(fieldId);
                    // Setting SelectedValue to a value that a filled DropDownList lacks would
                    // throw, so it is set only when the list is empty or contains the value.
                    if (ddl.Items.Count == 0 || ddl.Items.FindByValue(paramValue) != null)
                        ddl.SelectedValue = paramValue;
                }

            }
            

            return fieldHelp;
        }

        /// <summary>
        /// Entries are keyed by field id. A second editor with an id already present writes under
        /// its field-definition name instead.
        /// </summary>
        public override void RaisePostBackEvent(string eventArgument)
        {
            if (eventArgument.ToLower() == "setfilter")
            {
                // Get all values and create filter
                Dictionary<string, string> top = new Dictionary<string,string>();

                foreach (EditorDefinition ed in editors)
                {
                    String value = "";

                    // Get ID
                    string id = ed.Tag.ToString();

                    // Get value
                    value = Request[ed.Editor.UniqueID];
                    // Several selected values arrive in Request joined by commas, and these are
                    // turned into '|'. Example: "1,4" → "1|4".
                    if (!String.IsNullOrEmpty(value))
                    {//ceho user vybral pro multicheck jsem pro jednoduchost nechal hodnoty oddelovat carkou, tady jsou zamenene                        
                        value = value.Replace(',', '|');
                    }
                    else
                    {
                        // With nothing posted, the editor's own current value is used instead,
                        // depending on its control type.
                        if (ed.Editor is HtmlInputControl)
                        {
                            value = ((HtmlInputControl)ed.Editor).Value;
                        }
                        if (ed.Editor is DropDownList)
                        {
                            value = ((DropDownList)ed.Editor).SelectedValue;
                        }
                        if (ed.Editor is HtmlSelect)
                        {
                            value = ((HtmlSelect)ed.Editor).Value;
                        }
                    }

                    // Test empty values
                    if (string.IsNullOrEmpty(value)) continue;
                    if (value == blankFieldText) continue;
                    if (value.StartsWith(blankFieldText + "|")) continue;

                    // Add to parameters
                    if(top.ContainsKey(id))
                    {
                        top[ed.FieldDefinition.Name] = value;
                    }
                    else{
                        top.Add(id, value);
                    }                    
                }

                // Create filter string
                StringBuilder sb = new StringBuilder();
                // Example: field 12 set to "2" and field 15 to "1|4" give "12=2;15=1|4;" before
                // URL encoding.
                foreach (KeyValuePair<string, string> de in top)
                {
                    sb.Append(de.Key + "=" + de.Value + ";");
                }

                // Redirect
                if (top.Count == 0)
                {
                    // With no values, the URL is rebuilt from an empty assignment plus the
                    // parameter name. Passing false lets the request finish instead of ending the
                    // response at once.
                    Response.Redirect(UrlHelper.ChangeUrl("", filterParamName), false);
                }
                else
                {
                    Response.Redirect(UrlHelper.ChangeUrl(filterParamName + "=" + HttpUtility.UrlEncode(sb.ToString())), false);
                }
            }
        }        
    }
}
