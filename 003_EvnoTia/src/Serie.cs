/*
 * Generates the next number of a text series stored in one property, shaped as prefix, zero-padded
 * digits and suffix. It selects the existing values that match this shape, orders them, and
 * derives the next number from the highest one or, when asked, from the first gap. The result is
 * then logged as a debug message.
 */
using System;
using DynamicObjects;

namespace EvnoTia {
    public class Serie {
        /// <summary>Získá další číslo série</summary>
        /// <param name="objectname">Jméno objektu</param>
        /// <param name="propertyname">Název vlastnosti</param>
        /// <param name="binder">Datový binder, díky kterému mají být zjišťována data</param>
        /// <param name="prefix">Prefix číselné řady</param>
        /// <param name="suffix">Suffix číselné řady</param>
        /// <param name="length">Délka číslice v číselné řadě</param>
        /// <param name="fill_gap">Hledat v sérii mezery</param>
        /// <returns>String, obsahující další číslo série</returns>
        public static string GetNextSerieNumber(string objectname, string propertyname, IDataBinder binder, string prefix, string suffix, int length, bool fill_gap = false) {
            return GetNextSerieNumber(objectname, propertyname, binder, prefix, suffix, length, fill_gap, "");
        }
        public static string GetNextSerieNumber(string objectname, string propertyname, IDataBinder binder, string prefix, string suffix, int length, bool fill_gap, string filter)
        {
            string dig = "";
            // Builds one [0-9] class per digit, so length 3 with prefix 'FA' gives the pattern
            // 'FA[0-9][0-9][0-9]', and only values of exactly that shape are selected.
            for (int i = 0; i < length; i++) dig += "[0-9]";
            // PostgreSQL's LIKE has no character classes; its SIMILAR TO has them.
            IDataBinder db = binder is StormDBDataBinder ? ((StormDBDataBinder)binder).BaseDataBinder : binder;
            string like = db is PGSqlDataBinder ? "SIMILAR TO" : "LIKE";
            ISelect sel = binder[objectname].Where(String.Format("{0} {4} '{1}{2}{3}'", propertyname, prefix, dig, suffix, like));
            if (!string.IsNullOrEmpty(filter))
            {
                sel = sel.Where(filter);
            }
            // Ordering by the text value matches numeric order here, because every selected value
            // has the same prefix and the same number of digits.
            sel = sel.Order(propertyname);

            int next = 0;
            if (sel.Objects.Count > 0)
            {
                try {
                    // Takes the digits after the prefix from the last, highest value: 'FA007' with
                    // prefix 'FA' and length 3 gives 7, so next is 8.
                    next = Convert.ToInt32(sel.Objects[sel.Objects.Count-1][propertyname].AsStringN.Substring(prefix.Length, length)) + 1;
                    // With fill_gap the first missing number wins: for FA001, FA002, FA005 the
                    // walk keeps last at 2 and stops at 5, giving 3; if FA001 is absent, 1 is
                    // returned.
                    if (fill_gap) {
                        int last = 0;
                        foreach (DynamicObjects.DObject o in sel.Objects) {
                            int num = Convert.ToInt32(o[propertyname].AsStringN.Substring(prefix.Length, length));
                            if (last + 1 < num) {
                                next = last + 1;
                                break;
                            } else {
                                last = num;
                            }
                        }
                    } 
                } catch (Exception e) {
                    // A value that cannot be parsed is reported through the binder, and an empty
                    // string is returned.
                    binder.ThrowMessage(string.Format("Chyba generování řady: {0}", e.Message));
                    return "";
                }
            }
            else next = 1;

            string last_s = "";
            if (sel.Objects.Count>0)
                last_s = sel.Objects[sel.Objects.Count - 1][propertyname].AsStringN;
            StormSystem.LogMessage(LogType.Debug, String.Format("Generována řada {0}{1}{2}", prefix, next.ToString().PadLeft(length, '0'), suffix), 
                String.Format("Count:{0} \nLast: {1} \nSql: {2}\n",sel.Objects.Count,last_s,sel.Sql));
            // Pads with zeros to length; a number with more digits than length is kept whole, not
            // truncated.
            return prefix + next.ToString().PadLeft(length, '0') + suffix;
        }
    }
}
