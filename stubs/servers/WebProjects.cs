// Stand-in for the WebProjects SOAP service of WebProjectsHelper (/service/webprojectsservice.asmx,
// namespace http://www.WebProjectsService.example). Login(-1, "") registers a new client and answers
// its number; Login(id, secure) answers id when secure is the client's token (the text
// "WebprojectsWebService_<id>" as GlobalLib.SecurityCrypt.EncryptText gives it) and -1 otherwise.
// Clients are kept in webprojects/<id>.txt. GetGlobalList(id, name) answers, to a client whose
// last login was good, the list of that name from the data file as a DataTable; else a SOAP fault.
// No other operation is answered.
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace StubServers
{
    public static class WebProjects
    {
        static readonly XNamespace ns = "http://www.WebProjectsService.example";

        public static HttpResponse Serve(HttpRequest r)
        {
            XElement op = Soap.Operation(r);
            int id;
            if (!int.TryParse(Soap.Arg(op, "id"), out id)) return Soap.Fault("Chybné id klienta");
            Record client = id > 0 ? Store.Get("webprojects", id.ToString("000000")) : null;
            switch (op.Name.LocalName)
            {
                case "Login":
                    if (id == -1)
                    {
                        client = new Record();
                        client["Registered"] = DateTime.Now.ToString("s");
                        client["LoggedIn"] = "false";
                        return Soap.Reply(ns, "Login", new XElement(ns + "LoginResult", Store.Add("webprojects", client)));
                    }
                    if (client == null) return Soap.Reply(ns, "Login", new XElement(ns + "LoginResult", -1));
                    bool good = GlobalLib.SecurityCrypt.CheckPassword(Soap.Arg(op, "secure") ?? "", "WebprojectsWebService_" + id);
                    client["LoggedIn"] = good ? "true" : "false";
                    Store.Put("webprojects", client);
                    return Soap.Reply(ns, "Login", new XElement(ns + "LoginResult", good ? id : -1));
                case "GetGlobalList":
                    if (client == null || client["LoggedIn"] != "true") return Soap.Fault("Klient " + id + " není přihlášen");
                    string name = Soap.Arg(op, "name");
                    XElement list = Store.Data.Element("lists").Elements("list").FirstOrDefault(l => (string)l.Attribute("name") == name);
                    if (list == null) return Soap.Fault("Seznam '" + name + "' neexistuje");
                    return Soap.Reply(ns, "GetGlobalList", new XElement(ns + "GetGlobalListResult", Table(list).Elements()));
            }
            return Soap.Fault("Unknown operation " + op.Name.LocalName);
        }

        /// <summary>The list's rows as a DataTable, written as an XML-serialized DataTable (schema and diffgram).</summary>
        static XElement Table(XElement list)
        {
            DataTable table = new DataTable((string)list.Attribute("name"));
            foreach (XElement row in list.Elements("row"))
            {
                foreach (XAttribute a in row.Attributes())
                    if (!table.Columns.Contains(a.Name.LocalName)) table.Columns.Add(a.Name.LocalName, typeof(string));
                DataRow dr = table.NewRow();
                foreach (XAttribute a in row.Attributes()) dr[a.Name.LocalName] = a.Value;
                table.Rows.Add(dr);
            }
            table.AcceptChanges();
            StringWriter text = new StringWriter();
            new XmlSerializer(typeof(DataTable)).Serialize(text, table);
            return XElement.Parse(text.ToString());
        }
    }
}
