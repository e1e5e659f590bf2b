/*
 * Exposes an ASMX web service, also callable from client script through ScriptService, whose
 * single web method Test returns the constant string "Test" and touches no data.
 */
using System.ComponentModel;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Web.Services;
using System.Web.Services.Protocols;
using DynamicObjects;

namespace StormCMS
{
    [WebService(Namespace = "StormCMS", Name = "CMSService", Description = "CMSService")]
    [System.Web.Script.Services.ScriptService]
    public class CMSService : System.Web.Services.WebService
    {

        public CMSService()
        {
        }

        [WebMethod]
        [ScriptMethod]
        public string Test()
        {
            return "Test";
        }
    }
}
