using System;
using System.Collections.Generic;
using System.Linq;

namespace StormCMS
{
    /// <summary>
    /// Counts recent occurrences of exceptions grouped by message text: two exceptions with the
    /// same Message share one entry regardless of type or stack.
    /// </summary>
    public class LoggedExceptions
    {
        public static int LogTimeout = 30;

        public static int ClearTimeout = 5;

        public static int InformTreshold = 10;

        private static DateTime lastClear = DateTime.Now;

        private static Dictionary<string, LoggedException> exceptions = new Dictionary<string, LoggedException>();

        /// <summary>
        /// Never throws; the catch below swallows any failure inside.
        /// </summary>
        public static void AddException(Exception ex)
        {
            try
            {
                LoggedException exception = null;

                //pokud existuje v exceptions list
                lock (exceptions)
                {
                    exceptions.TryGetValue(ex.Message, out exception);

                    //pokud ano, prida se jen datum a cas
                    if (exception != null)
                    {
                        exception.AddNow();
                    }

                    //pokud ne, vytvori se novy objekt a prida se do listu
                    else
                    {
                        exceptions.Add(ex.Message, new LoggedException(ex.Message));
                    }
                }

                //pokud je cas provest cisteni
                if (lastClear.AddMinutes(ClearTimeout) < DateTime.Now)
                {
                    lock (exceptions)
                    {
                        var keys = new List<string>();

                        //vyvola se RemoveOld pro vsechny exception objekty
                        foreach (var entry in exceptions)
                        {
                            entry.Value.RemoveOld();
                            //pokud je hash list prazdny, prida se do seznamu na smazani
                            if (entry.Value.Count == 0)
                            {
                                keys.Add(entry.Key);
                            }
                        }

                        //mazou se exception objekty, ktere byly v casovym ramci jiz v listu (tim se zamezi opetovnemu odesilani)
                        foreach (var key in keys)
                        {
                            exceptions.Remove(key);
                        }
                    }
                }
            }
            catch
            {
                //logging exceptions failed, nothing to handle here..
            }
        }

        /// <summary>
        /// Occurrence times are kept in a HashSet, so two calls with the same DateTime.Now value
        /// count once.
        /// </summary>
        public class LoggedException
        {
            //hashset s datumy vyskytu vyjimky z casoveho hlediska
            private HashSet<DateTime> dates = new HashSet<DateTime>();
            //vyjimka je nutná jen z duvodu matching dat pri remove from exceptions list
            private string message = "";

            //posledni cas poslani e-mailu
            internal DateTime lastSend = DateTime.MinValue;
            //datum posledního vytvoření vyjimky
            private DateTime lastDate;

            //vraci pocet datumu ve strukture
            public int Count
            {
                get
                {
                    return dates.Count;
                }
            }

            /// <summary>
            /// With LogTimeout 30, an occurrence at 10:00 becomes old after 10:30.
            /// </summary>
            private bool isOld(DateTime val)
            {
                //vrací priznak jestli je datum stare. Jestli se stare datum nachazi v LogTimeout minutach v dates hashsetu.
                return val.AddMinutes(LogTimeout) < DateTime.Now;
            }

            public void AddNow()
            {
                lock (this)
                {
                    //pokud existuje v exceptions list, prida se jen datum a cas
                    lastDate = DateTime.Now;
                    dates.Add(lastDate);
                }
            }

            public void RemoveOld()
            {
                lock (this)
                {
                    dates.RemoveWhere(isOld);
                }
            }

            /// <summary>
            /// A new entry starts with one occurrence, the moment it is created.
            /// </summary>
            public LoggedException(string message)
            {
                this.message = message;

                AddNow();
            }
        }
    }
}
