/*
 * Holds the CMS configuration. getInfo gives each SettingsType member a display text, a default
 * string and a value type. Values are kept as strings in a dictionary that the constructor fills
 * from global WM10_Settings rows. Lookups by enum fall back to the getInfo defaults. Lookups by
 * string try the enum first, then per-user and global WM10_Settings rows, then web.config
 * appSettings, then an empty string. SaveSettings writes rows through the binder without touching
 * the dictionary, so the enum indexer sees a saved value only through its setter or in a new
 * instance. DoEvent saves every setting posted from a form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PM10_StormCMS;
using PM11_Utils;
using System.Web;
using System.Web.UI;
using PM10_Utils;
using DynamicObjects;
using PM01_Locales;

namespace StormCMS
{
    public class CMSSettings : IController
    {
        /// <summary>
        /// Data access used by the constructor, the string indexer and SaveSettings; SaveSettings
        /// throws when it is null.
        /// </summary>
        private IDataBinder binder;
        /// <summary>
        /// One cached value: Type repeats the dictionary key, and Value is the raw string as
        /// stored, parsed only by AsInt32 and AsBool.
        /// </summary>
        protected class settings
        {
            public CMSSettings.SettingsType Type;
            public string Value;

            public settings(CMSSettings.SettingsType type, string value)
            {
                Type = type;
                Value = value;
            }
        }
       
        #region ------- Config part ------
        /// <summary>
        /// Member names are stored as WM10_Name strings, matched back by Enum.Parse and posted as
        /// form keys ending in "Edit_&lt;name&gt;", so renaming a member detaches its saved rows
        /// and its form field.
        /// </summary>
        public enum SettingsType
        {
            Debug,
            MaxUploadImageWidth,
            MaxUploadImageHeight,
            ImageQuality,
            AllowBarCode,
            DBVersion,
            SystemVersion,
            Dph,
            SMTPHost,
            SMTPUser,
            SMTPPassword,
            SMTPDefaultSubject,
            AllowedFiles,
            jQueryAdminEffects,
            jQueryGritterMessages,
            ZboziCzDisabledIds,
            AdminDetailPage,
            MUZOUrl,
            MUZOMerchantId,
            MUZOPublicCert,
            MUZOClientCert,
            MUZOCertPassword,
            JSVersion,
            MultiCategory,
            RebuildLPTree
        }
        /// <summary>
        /// Builds a new list on each call, in ascending enum value order, which here is declaration
        /// order; DoEvent saves settings in this order.
        /// </summary>
        static public List<SettingsType> Types
        { 
            get
            {
                List<SettingsType> list = new List<SettingsType>();
                foreach (SettingsType type in Enum.GetValues(typeof(SettingsType)))
                {
                    list.Add(type);
                }                
                return list;
            }
        }
        /// <summary>
        /// Single source of metadata for the four Get* accessors, and each accessor call reruns the
        /// switch. A value with no case, such as (SettingsType)99, keeps the initial empty text and
        /// default and the string type.
        /// </summary>
        protected static void getInfo(SettingsType t, out string text, out string description, out string _default, out Type dataType)
        {
            description = "";
            _default = "";
            text = "";
            dataType = typeof(string);
            
            switch (t)
            {
                case SettingsType.Debug:
                    text = "Ladění (debug informace)";
                    _default = "false";
                    dataType = typeof(bool);
                    break;
                case SettingsType.MaxUploadImageHeight:
                    text = "Maximální výška obrázku při uploadu";
                    _default = "1024";
                    dataType = typeof(int);
                    break;
                case SettingsType.MaxUploadImageWidth:
                    text = "Maximální šířka obrázku při uploadu";
                    _default = "1280";
                    dataType = typeof(int);
                    break;
                case SettingsType.ImageQuality:
                    text = "JPEG kvalita komprese (defaultně 80)";
                    _default = "80";
                    dataType = typeof(long);
                    break;
                case SettingsType.AllowBarCode:
                    text = "Jsou povoleny čarové kódy katalogu";
                    _default = "false";
                    dataType = typeof(bool);
                    break;
                case SettingsType.DBVersion:
                    text = "Verze databáze";
                    _default = "0";
                    dataType = typeof(int);
                    break;
                case SettingsType.SystemVersion:
                    text = "Verze systému";
                    // Convert.ToString uses the current culture; 0.0 becomes "0" and 21.0 below
                    // becomes "21", so these double defaults carry no decimal separator.
                    _default = Convert.ToString(0.0);
                    dataType = typeof(double);
                    break;
                case SettingsType.Dph:
                    text = "Sazba Dph";
                    _default = Convert.ToString(21.0);
                    dataType = typeof(double);
                    break;
                case SettingsType.SMTPHost:
                    text = "SMTP server pro odesílání pošty";
                    _default = "smtp.example";
                    break;
                case SettingsType.SMTPUser:
                    text = "SMTP uživatel pro odesílání pošty";
                    _default = "StormCMS@mailhost.example";
                    break;
                case SettingsType.SMTPPassword:
                    text = "SMTP heslo pro odesílání pošty";
                    _default = "SMTP_PASSWORD_PLACEHOLDER";
                    break;
                case SettingsType.SMTPDefaultSubject:
                    text = "Defaultní subject při odesílání mailu";
                    _default = "Informace systému StormCMS";
                    break;
                case SettingsType.AllowedFiles:
                    text = "Povolené přípony souborů pro upload oddělené středníkem";
                    _default = "pdf;xls;xlsx;doc;docx;rar;zip;mp3;jpg;gif;png;swf;jpeg;";
                    break;
                case SettingsType.jQueryAdminEffects:
                    text = "Jsou povoleny efekty jQuery v administraci";
                    _default = "false";
                    dataType = typeof(bool);
                    break;
                case SettingsType.jQueryGritterMessages:
                    text = "Jsou povoleny jQuery Gritter messageboxy";
                    _default = "false";
                    dataType = typeof(bool);
                    break;
                case SettingsType.ZboziCzDisabledIds:
                    text = "Zakázané kategorie a produkty pro zbozi.cz (id oddělené ;)";
                    _default = "";
                    break;
                case SettingsType.AdminDetailPage:
                    text = "Administrační stránka detailů objektů";
                    _default = "~/admin/Detail.aspx";
                    break;
                case SettingsType.MUZOUrl:
                    text = "Adresa pro zpracování online plateb";
                    _default = "https://test.3dsecure.gpwebpay.com/rb/order.do";
                    break;
                case SettingsType.MUZOMerchantId:
                    text = "Id obchodníka pro online platby";
                    _default = "";
                    break;
                case SettingsType.MUZOPublicCert:
                    text = "Cesta k public certifikátu";
                    _default = "~/ssl/muzo.signing_test.cer";
                    break;
                case SettingsType.MUZOClientCert:
                    text = "Cesta ke klienskému certifikátu";
                    _default = "~/ssl/client.pfx";
                    break;
                case SettingsType.MUZOCertPassword:
                    text = "Heslo ke klienskému certifikátu";
                    _default = "";
                    break;
                case SettingsType.JSVersion:
                    text = "Verze javascriptu";
                    _default = "-1.7.2";
                    break;
                case SettingsType.MultiCategory:
                    text = "Je možné mít produkt ve více kategoriích";
                    _default = "false";
                    dataType = typeof(bool);
                    break;
                case SettingsType.RebuildLPTree:
                    text = "LP tree je aktualizován po každé změně";
                    _default = "true";
                    dataType = typeof(bool);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Tells callers which type a setting's string should be parsed as; no method in this class
        /// converts by it.
        /// </summary>
        static public System.Type GetDataType(SettingsType t)
        {
            string text, description, defaultValue;
            System.Type dataType;
            getInfo(t, out text, out description, out defaultValue, out dataType);
            return dataType;
        }
        static public string GetText(SettingsType t)
        {
            string text, description, defaultValue;
            System.Type dataType;
            getInfo(t, out text, out description, out defaultValue, out dataType);
            return text;
        }
        static public string GetDescription(SettingsType t)
        {
            string text, description, defaultValue;
            System.Type dataType;
            getInfo(t, out text, out description, out defaultValue, out dataType);
            return description;
        }
        static public string GetDefaultValue(SettingsType t)
        {
            string text, description, defaultValue;
            System.Type dataType;
            getInfo(t, out text, out description, out defaultValue, out dataType);
            return defaultValue;
        }

        #region ------- Accessing part ------
        /// <summary>
        /// Filled only by the constructor, from global rows, and by the enum setter; per-user
        /// values never enter it.
        /// </summary>
        private Dictionary<SettingsType, settings> values = new Dictionary<SettingsType, settings>();
        public string this[SettingsType t]
        {
            get
            {
                // A cached value wins even when empty; the default applies only when the key has
                // no entry.
                if (values.ContainsKey(t))
                  return values[t].Value;
                return GetDefaultValue(t);
            }
            set
            {
                // Changes only this instance's dictionary; nothing is written to WM10_Settings.
                if (values.ContainsKey(t))
                   values[t].Value = value;
                else values.Add(t, new settings(t,value));
            }
        }

        public string this[string name]
        {
            get
            {
                // Names that parse as SettingsType return here with the cached value or default
                // unless that value is null, so they never reach per-user rows; a numeric name
                // parses too, e.g. "3" returns ImageQuality's value.
                string found = FindSettings(name);
                if (found != null) return found;
                if ((binder.Definition.DefinitionByName("WM10_Settings", false, false)) != null)
                {
                    try
                    {
                        var objects = binder["WM10_Settings"].Where("WM10_Name={0}", name);
                        if (StormCMSSystem.LoggedUser != null)
                        {
                            // Rows for the logged user or global rows qualify. Ordering by
                            // ISNULL(WM10_SD21_id,0) DESC puts the user's row first: rows with ids
                            // NULL and 5 sort as 5 then 0, so user 5 gets its own value.
                            objects = objects.Where("(WM10_SD21_id IS NULL OR WM10_SD21_id = {0})", StormCMSSystem.LoggedUser.PrimaryKey).Order("ISNULL(WM10_SD21_id,0) DESC");
                        }
                        else
                        {
                            objects = objects.Where("WM10_SD21_id IS NULL");
                        }
                        // Any query error is swallowed and the lookup falls through to appSettings
                        // and then to an empty string, so callers cannot tell a missing setting
                        // from an empty one.
                        if (objects.Objects.Count > 0) return objects.Objects[0]["Value"].AsStringN;
                    }
                    catch { }
                }
                if (System.Web.Configuration.WebConfigurationManager.AppSettings[name] != null)
                    return System.Web.Configuration.WebConfigurationManager.AppSettings[name];
                return "";
            }
        }
        /// <summary>
        /// Convert.ToInt32 gives 0 for a null string and throws on text such as "abc"; that case
        /// yields the parsed default, e.g. 1280 for MaxUploadImageWidth. A default that is not an
        /// integer throws out of the catch.
        /// </summary>
        public int AsInt32(SettingsType t)
        {
            try
            {
                return Convert.ToInt32(this[t]);
            }
            catch { return Convert.ToInt32(GetDefaultValue(t)); }
        }
        /// <summary>
        /// bool.Parse accepts only "true" or "false" in any letter case, so a stored "1" falls back
        /// to the default; contrast AsBool(string), which accepts "1".
        /// </summary>
        public bool AsBool(SettingsType t)
        {
            try
            {                
                return bool.Parse(this[t]);
            }
            catch { return bool.Parse(GetDefaultValue(t)); }            
        }
        /// <summary>
        /// Only "1" or "true" in any case count as true; null, empty and other text are false. With
        /// Debug stored as "1", AsBool("Debug") is true while AsBool(SettingsType.Debug) returns
        /// the default false.
        /// </summary>
        public bool AsBool(string name)
        {
            string val = this[name];
            if (string.IsNullOrEmpty(val)) return false;
            return (val == "1" || val.ToLower()=="true");
        }
                
        /// <summary>
        /// Returns null when Enum.Parse throws, that is for text that is neither a member name nor
        /// a number; the parse is case-sensitive, so "debug" returns null.
        /// </summary>
        public string FindSettings(string type)
        {
            try
            {
                return this[(SettingsType)Enum.Parse(typeof(SettingsType), type)];
            }
            catch { }
            return null;
        }
        #endregion

        #region ------- Modification part ------

        /// <summary>
        /// Passes the getInfo default, so saving the default value for a setting with no stored row
        /// writes nothing, e.g. SaveSettings(Debug, "false").
        /// </summary>
        public void SaveSettings(SettingsType t, string value)
        {
            this.SaveSettings(t.ToString(), value, GetDefaultValue(t));
        }
        /// <summary>
        /// A null default turns off that skip, so the value is always written.
        /// </summary>
        public void SaveSettings(string name, string value)
        {
            this.SaveSettings(name, value, null);
        }
        public void SaveSettings(string name, string value, string defaultValue)
        {
            // -1 selects the global row.
            SaveSettings(-1, name, value, defaultValue);
        }
        /// <summary>
        /// A userId above zero targets that user's row, and any other value targets the row with
        /// WM10_SD21_id NULL. An existing row is updated even when the value equals the default;
        /// only the creation of a new row is skipped then, and an empty default never skips.
        /// </summary>
        public void SaveSettings(int userId, string name, string value, string defaultValue)
        {
            if (binder == null)
            {
                throw new Exception("Pro uložení nastavení není spojení s DB.");
            }
            var objects = binder["WM10_Settings"].Where("WM10_Name={0}", name);
            // If adding the owner filter throws, the query stays filtered by name only, and its
            // first row is the one updated.
            try
            {
                var test = objects.Where("WM10_SD21_id IS NULL").Objects.GetEnumerator();
                if (userId > 0) objects = objects.Where("WM10_SD21_id = {0}", userId);
                else objects = objects.Where("WM10_SD21_id IS NULL");
            }
            catch { }

            DObject obj = null;
            if (objects.Objects.Count > 0)
            {
                obj = objects.Objects[0];
            }
            else
            {
                //nemame ulozeni nastavneni - muzem byt jeste silene klidni, protoze muzeme jen ulozit, pokud je vic nastaveni, nez ma byt defaultni
                if (!string.IsNullOrEmpty(defaultValue) && value == defaultValue) return;
                obj = binder.NewObject("WM10_Settings");
                obj["Name"].Value = name;
                if (userId > 0) obj["SD21_id"].Value = userId;
            }
            obj["Value"].Value = value;
            // Errors from Save propagate to the caller; DoEvent turns them into an errorMessage.
            obj.Save();
        }
        #endregion

        #endregion

        /// <summary>
        /// Reads the global WM10_Settings rows; per-user rows are skipped. The first row seen for each name
        /// is kept. Names that are not SettingsType members are skipped. A missing table or any
        /// error leaves the cache empty, so defaults apply.
        /// </summary>
        public CMSSettings(IDataBinder b)
		{
            binder = b;
            try
            {
                var test = Types;
                if (binder.Definition.DefinitionByName("WM10_Settings", false, false) != null)
                {
                    foreach (var obj in binder["WM10_Settings"].Objects)
                    {
                        string owner = null;
                        // A row whose SD21_id cannot be read counts as global and is loaded.
                        try { owner = obj["SD21_id"].AsStringN; } catch { }
                        if (!string.IsNullOrEmpty(owner)) continue;
                        try
                        {
                            SettingsType t = (SettingsType)Enum.Parse(typeof(SettingsType), obj["Name"].AsStringN);
                            if (!values.ContainsKey(t))
                                values.Add(t, new settings(t, obj["Value"].AsStringN));
                        }
                        catch { }
                    }
                }
            }
            catch { }
		}
        public CMSSettings()
            : this((IDataBinder)EvnoTia.StormSystem.Binder)
        {
        }

        #region ------- Event part ------
        public string[] GetEventNames()
        {
            return new string[] {"saveSettings"};
        }
        /// <summary>
        /// Ignores the sender and the event name, and reads the current request's form. For each
        /// setting, the first form key ending in "Edit_" plus the member name supplies the value,
        /// so a prefixed key such as "ctl00$Edit_Dph" still matches. Settings that were not posted
        /// are left untouched.
        /// </summary>
        public void DoEvent(object sender, ControllerEventArgs e)
        {
            foreach (CMSSettings.SettingsType st in CMSSettings.Types)
            {
                string value = null;
                foreach (string key in HttpContext.Current.Request.Form.AllKeys)
                {
                    if (key.EndsWith("Edit_" + st.ToString()))
                    {
                        value = HttpContext.Current.Request.Form[key];
                        break;
                    }
                }
                if (value != null)
                {
                    try
                    {
                        this.SaveSettings(st, value);
                    }catch(Exception x)
                    {
                        // Stops at the first failure; settings earlier in enum order are already
                        // saved and are not rolled back.
                        e.Formats.Add("errorMessage", "Chyba uložení '"+st+"': "+x.Message);
                        return;
                    }
                }
            }
            e.Formats.Add("infoMessage", "Nastavení uloženo");
        }
        public string GetEventReference(System.Web.UI.Page page, string eventName, params object[] parameters)
        {
            return "";
        }

        #endregion
    }
}
