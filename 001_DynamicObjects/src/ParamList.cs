/*
 * Holds string key/value parameters in a sorted list, parsed from text such as "a=1;b=2". When
 * IgnoreCase is on, keys are lowercased both when stored and when looked up.
 */
using System;

namespace DynamicObjects
{
    [Serializable]
    public class ParamList
    {
        /// <summary>
        /// Changing this after entries exist does not re-key them; it affects only later reads and
        /// writes.
        /// </summary>
        private bool ignoreCase = true;
        public bool IgnoreCase
        {
            get { return ignoreCase; }
            set { ignoreCase = value; }
        }

        System.Collections.Generic.SortedList<String, String> dict = new System.Collections.Generic.SortedList<string, string>();

        public ParamList()
        {

        }

        public ParamList(string commaText, bool ignoreCase)
        {
            // Set before parsing so the indexer applies the requested case rule to the parsed
            // keys.
            this.ignoreCase = ignoreCase;
            try
            {
                string[] t = commaText.Split(";".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
                foreach (string v in t)
                {
                    // Splits on the first '=', so "b=x=y" stores b as "x=y". Entries without '='
                    // are skipped, and a repeated key keeps its last value.
                    if (v.Contains("="))
                        this[v.Split(new char[] { '=' })[0]] = v.Substring(v.IndexOf("=") + 1);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Chybný formát dat pro paramlist", ex);
            }
        }


        public string this[string key]
        {
            get
            {
                if (ignoreCase)
                    key = key.ToLower();

                if (dict.ContainsKey(key))
                    return dict[key];
                else
                    return "";
            }

            set
            {
                if (ignoreCase)
                    key = key.ToLower();

                if (dict.ContainsKey(key))
                    dict[key] = value;
                else
                    dict.Add(key, value);
            }
        }

        public System.Collections.Generic.IList<string> Keys
        {
            get
            {
                return dict.Keys;
            }
        }
    }
}
