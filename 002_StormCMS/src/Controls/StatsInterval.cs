/*
 * Describes one time window of visit statistics and counts a module's WM14_Stats rows inside it.
 * GetCount uses Days as the window unless Time is non-zero, in which case Time converted to days
 * is used. It then divides the count by Divide with rounding and adds AddVisits; any exception
 * while querying or converting returns AddVisits alone.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Data.SqlClient;
using StormCMS.app_code;
using DynamicObjects;
using System.ComponentModel;

namespace StormCMS.Controls
{
    /// <summary>
    /// The expandable converter lets a property grid show these settings as nested properties.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class StatsInterval
    {
        private string name;
        private int days = -1;
        private TimeSpan time = new TimeSpan(0, 0, 0);
        private int divide = 1;
        private int addVisits = 0;

        public int AddVisits
        {
            get { return addVisits; }
            set { addVisits = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public int Days
        {
            get { return days; }
            set { days = value; }
        }

        public TimeSpan Time
        {
            get { return time; }
            set { time = value; }
        }

        public int Divide
        {
            get { return divide; }
            set { divide = value; }
        }
        public StatsInterval() { }
        public StatsInterval(string name, int days, TimeSpan time) : this()
        {
            this.name = name;
            this.days = days;
            this.time = time;
        }
        public int GetCount(IDataBinder b, string moduleKey)
        {
            // A row's age is getdate() minus its date cast to float, in days, so @t is a day
            // count.
            string sql = "SELECT COUNT(WM14_id) FROM  WM14_Stats WHERE WM14_ModuleKey=@moduleKey and CAST(getdate() - wm14_Date as float) < @t";

            List<SelectParam> p = new List<SelectParam>();
            p.Add(new SelectParam("@moduleKey", moduleKey ?? ""));

            if (time.TotalSeconds == 0)
                p.Add(new SelectParam("@t", days));
            else
                p.Add(new SelectParam("@t", time.TotalDays));

            try
            {
                int c = Convert.ToInt32(b.GetRawSql(sql, p).Rows[0][0]);
                // Example: 250 rows with Divide 3 give Math.Round(83.33) = 83, and with AddVisits
                // 10 the result is 93; Divide 0 leaves the count undivided.
                if (divide != 0)
                    c = (int)Math.Round((double)c / divide);
                return addVisits + c;
            }
            catch
            {
                return addVisits;
            }
        }
    }
}
