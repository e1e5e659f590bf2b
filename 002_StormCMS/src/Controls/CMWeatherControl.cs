/*
 * Renders a weather banner of current readings for one station. createControl fills the shared
 * fields array either from a database through GetCurrentData, when ConnectionString resolves to a
 * non-empty value, or from a SOAP service at Url. Only after that does it format the template,
 * because getDefaultTemplate builds one block per entry of that array. Each reading is offered to
 * the template under both its name and its numeric ID. Any failure while fetching replaces the
 * banner with an error block.
 */
using System;
using System.Collections.Generic;
using StormCMS.meteoonline;
using System.Web;
using System.Web.UI;
using DynamicObjects;
using System.Data;
using System.Web.Configuration;

namespace StormCMS.Controls
{    
    ///<summary> A container that holds modules</summary>
    public class CMWeatherControl : ModuleControl
    {
        #region --- Atribuces

        /// <summary>
        /// Taken from an app setting, with a built-in address as fallback.
        /// </summary>
        private string url = WebConfigurationManager.AppSettings["MeteoOnlineUrl"] ?? "http://www.meteoonline.cz/webservice/default.asmx";
        public string Url
        {
            get { return url; }
            set { url = value; }
        }

        private int stationId = -1;
        public int StationId
        {
            get { return stationId; }
            set { stationId = value; }
        }

        private string connectionString = "";
        public string ConnectionString
        {
            // An explicitly set value wins. Next comes the app setting named by
            // ConnectionStringConfigName. An empty result sends createControl to the SOAP service.
            get 
            {
                if (!string.IsNullOrEmpty(connectionString))
                {
                    return connectionString;
                }
                else if (!string.IsNullOrEmpty(connectionStringConfigName) && WebConfigurationManager.AppSettings[connectionStringConfigName] != null)
                {
                    return WebConfigurationManager.AppSettings[connectionStringConfigName];
                }
                else
                {
                    return "";
                }}
            set { connectionString = value; }
        }

        private string connectionStringConfigName = "";
        public string ConnectionStringConfigName
        {
            get { return connectionStringConfigName; }
            set { connectionStringConfigName = value; }
        }

        #endregion

        /// <summary>
        /// Filled by GetCurrentData or the SOAP call and then read by getDefaultTemplate and
        /// createControl.
        /// </summary>
        private StationField[] fields;

        public CMWeatherControl()
            : base()
        {
        }

        /// <summary>
        /// Needs fields to be filled. For a field with ID 5 it emits placeholders such as {5.Type},
        /// {5.Description}, {5.Text} and {5.Unit}.
        /// </summary>
        protected override string getDefaultTemplate(DObject obj)
        {
            string result = 
"<div class=\"weatherBannerDiv\">\t<div class=\"date\">{Date:d.M.yyyy H:mm}</div>";
	            
            foreach (StationField field in fields)
            {
                result += 
"<div class=\"field {" + field.ID + ".Type}\" id=\"field_{" + field.ID + ".Id}\">\t<div class=\"caption\">{" + field.ID + ".Description}</div>\t<div class=\"value\">{" + field.ID + ".Text}</div>\t<div class=\"unit\">{" + field.ID + ".Unit}</div></div>";
            }

            result += "</div>";

            return result;
        }

        protected override void createControl()
        {
            Controls.Add(new LiteralControl("<!-- CMWeatherControl -->"));

            DateTime date;

            // Get SOAP Service
            try
            {
                if (!string.IsNullOrEmpty(ConnectionString))
                {
                    date = GetCurrentData();
                }
                else
                {
                    Soap ms = new Soap();
                    ms.Url = url;
                    date = ms.GetCurrentData(stationId, out fields);
                }
            }
            catch (Exception)
            {                
                Controls.Add(new LiteralControl("<div class=\"weatherBannerDiv\">Chyba získání dat</div>"));
                return;
            }
            
            // Get string with variables
            string itemTemplate = getTemplate(null);
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("Date", date);
            // Each value is registered twice, so with Name "X" and ID 5 a template can use either
            // {X.Text} or {5.Text}.
            foreach (StationField field in fields)
            {
                // Base
                values.Add(field.Name + ".Id", field.ID);
                values.Add(field.ID + ".Id", field.ID);
                // Description
                values.Add(field.Name + ".Description", field.Description);
                values.Add(field.ID + ".Description", field.Description);
                // Unit
                values.Add(field.Name + ".Unit", field.Unit);
                values.Add(field.ID + ".Unit", field.Unit);
                // Type
                values.Add(field.Name + ".Type", field.Type);
                values.Add(field.ID + ".Type", field.Type);
                // Text value
                values.Add(field.Name + ".Text", field.Text);
                values.Add(field.ID + ".Text", field.Text);

                // Double value
                try
                {                    
                    // Convert separator
                    string separator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator;
                    // Both ',' and '.' become the current culture's decimal separator before
                    // parsing, e.g. "12.5" becomes "12,5" under a comma culture.
                    string def = field.Text.Replace(",", separator).Replace(".", separator).Trim();

                    // Convert to double
                    double result = 0;    // Default value, if empty
                    // An empty text gives 0. A text that still fails to parse leaves out only the
                    // ".Value" keys for that field.
                    if (!string.IsNullOrEmpty(def)) result = Convert.ToDouble(def);

                    // Add double value to result
                    values.Add(field.Name + ".Value", result);
                    values.Add(field.ID + ".Value", result);
                }
                catch
                {
                }
            }

            itemTemplate = StormCMSSystem.FormatTemplate(this, itemTemplate, null, values);

            Controls.Add(new LiteralControl(itemTemplate));
        }

        /// <summary>
        /// Casting a boxed column value requires its exact type, so WT04_id must arrive as int and
        /// WT04_Scale as double.
        /// </summary>
        private StationField createField(DataRow dr)
        {
            StationField sf = new StationField();
            sf.ID = (int)dr["WT04_id"];
            sf.Name = dr["WT04_Name"].ToString();
            sf.Description = dr["WT04_Description"].ToString();
            sf.Unit = dr["WT04_Unit"].ToString();
            sf.Scale = (double)dr["WT04_Scale"];
            sf.Type = (StationFieldType)dr["WT04_Type"];
            return sf;
        }

        /// <summary>
        /// Loads the active, banner-visible WT04 fields of the station and then runs one WT03 query
        /// per field. It returns the WT03_Date of the first query that carries that column, or
        /// DateTime.MinValue if none does.
        /// </summary>
        public DateTime GetCurrentData()
        {
            OleDBDataBinder binder = new OleDBDataBinder(ConnectionString);

            DateTime result = DateTime.MinValue;
            string sql = "SELECT * FROM WT04_StationField WHERE WT04_activity = 1 AND WT04_BannerVisible = 1 AND WT04_WT02_id = " + stationId;
            DataTable dt = binder.GetRawSql(sql);
            fields = new StationField[dt.Rows.Count];

            int count = 0;
            foreach (DataRow dr in dt.Rows)
            {
                StationField sf = createField(dr);
                fields[count] = sf;
                count++;
                // Get current date record                
                sql = "SET DATEFORMAT ymd; SELECT TOP(1) ";


                // For Vitr fields the query sums the scaled values from today's midnight up to
                // now. Other fields take the scaled value of the newest row at or before now.
                // Scale is written with a '.' decimal, e.g. 0,1 → 0.1.
                if (sf.Type == StationFieldType.Vitr)
                {
                    sql += @"SUM( " + sf.Scale.ToString().Replace(",", ".") + "*ISNULL(WT03_" + sf.Name + ",0)) AS Value ";
                }
                else
                {
                    sql += @" WT03_Date, " + sf.Scale.ToString().Replace(",", ".") + "*ISNULL(WT03_" + sf.Name + ",0) AS Value ";                    
                }
                sql += " FROM WT03_Data WHERE WT03_WT02_id = " + stationId;
                sql += @" AND WT03_Date <= '" + DateTime.Now.ToString("yyyy-MM-dd H:mm:ss") + "'";
                if (sf.Type == StationFieldType.Vitr)
                {
                    sql += @" AND WT03_Date > '" + DateTime.Now.ToString("yyyy-MM-dd 0:00:00") + "'";
                }
                if (sf.Type != StationFieldType.Vitr)
                {
                    sql += " ORDER BY WT03_Date DESC ";
                }

                DataTable dtField = null;
                try
                {
                    dtField = binder.GetRawSql(sql);
                }
                catch
                {

                }
               
                // A SUM without GROUP BY always returns one row, which is why only non-Vitr fields
                // can come back empty and get the text shown here.
                if (dtField.Rows.Count == 0 && sf.Type != StationFieldType.Vitr)
                {                    
                    sf.Text = " Nenalezena žádná data";
                    continue;
                }

                // Only queries that select WT03_Date, that is non-Vitr fields, can set the date,
                // and the first one that does sets it.
                if (result == DateTime.MinValue && dtField.Columns.Contains("WT03_Date"))
                {
                    result = (DateTime)dtField.Rows[0]["WT03_Date"];
                }

                switch (sf.Type)
                {
                    case StationFieldType.Srazky:                        
                        try
                        {
                            // A value that is not a double, such as DBNull, falls back to "0.0".
                            sf.Text = ((double)dtField.Rows[0]["Value"]).ToString("##0.0");
                        }
                        catch
                        {
                            sf.Text = "0.0";                            
                        }

                        break;
                    case StationFieldType.Smer:
                        // Degrees map to eight 45° sectors centred on 0, 45, 90 and so on.
                        // Example: 100 lies in 67.5–112.5 and gives "V 100", while 350 gives "S
                        // 350".
                        double mer = Convert.ToDouble(dtField.Rows[0]["Value"]);
                        string dir = "";
                        if (mer >= 337.5 || mer < 22.5) dir += "S";
                        if (mer >= 22.5 && mer < 67.5) dir += "SV";
                        if (mer >= 67.5 && mer < 112.5) dir += "V";
                        if (mer >= 112.5 && mer < 157.5) dir += "JV";
                        if (mer >= 157.5 && mer < 202.5) dir += "J";
                        if (mer >= 202.5 && mer < 247.5) dir += "JZ";
                        if (mer >= 247.5 && mer < 292.5) dir += "Z";
                        if (mer >= 292.5 && mer < 337.5) dir += "SZ";

                        sf.Text = dir + " " + mer.ToString("N0");                         

                        break;
                    default:
                        // Other types, Vitr among them, show the raw value text.
                        sf.Text = dtField.Rows[0]["Value"].ToString();
                        break;
                }
            }

            return result;
        }
    }
}
