/*
 * Answers script autocomplete calls with catalog entries whose code or name starts with the typed
 * prefix.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Script.Services;
using EvnoTia;
using DynamicObjects;

namespace StormCMS
{
    [WebService(Name = "WebService", Description = "WebService", Namespace = "http://www.WebService.example")]
    [System.Web.Script.Services.ScriptService]
    public class CMSWebService : System.Web.Services.WebService
    {
        public CMSWebService()
        {
        }

        [WebMethod]
        [ScriptMethod]
        public string[] GetCodeCompletion(string prefixText, int count)
        {
            // A null prefix becomes "%", which matches every row; results are sorted by code, then
            // by name.
            ISelect r = StormSystem.Binder["WM05_Catalog"].Where("WM05_Code LIKE {0} OR WM05_Name LIKE {0}", (prefixText ?? string.Empty) + "%").Order("WM05_Code, WM05_Name");
            // Sized to the smaller of the row count and count, and clamped at zero, so a negative
            // count returns an empty array.
            string[] results = new string[Math.Max(0, Math.Min(r.Objects.Count, count))];
            for (int i = 0; i < r.Objects.Count && i < count; i++)
            {
                results[i] = r.Objects[i].ToString("{Code} - {Name}");
            }
            return results;
        }
    }
}
