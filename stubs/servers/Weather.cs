// Stand-in for the weather SOAP service of CMWeatherControl (StormCMS.meteoonline.Soap,
// /webservice/default.asmx, namespace http://tempuri.org/). GetCurrentData(stationId) answers from
// the stations of the data file: the time of the station's latest reading up to now and its fields
// (ID, Name, Description, Unit, Type, Scale) with the reading, scaled, as Text: rain (Srazky) with
// one decimal, direction (Smer) as a compass sector and degrees, wind (Vitr) summed over that day.
// An unknown station is a SOAP fault.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace StubServers
{
    public static class Weather
    {
        static readonly XNamespace ns = "http://tempuri.org/";
        static readonly CultureInfo cz = CultureInfo.GetCultureInfo("cs-CZ");

        public static HttpResponse Serve(HttpRequest r)
        {
            XElement op = Soap.Operation(r);
            if (op.Name.LocalName != "GetCurrentData") return Soap.Fault("Unknown operation " + op.Name.LocalName);
            string id = Soap.Arg(op, "stationId");
            XElement station = Store.Data.Element("weather").Elements("station").FirstOrDefault(s => (string)s.Attribute("id") == id);
            if (station == null) return Soap.Fault("Stanice " + id + " neexistuje");

            var readings = station.Elements("reading").Select(e => new { Date = (DateTime)e.Attribute("date"), E = e })
                .Where(x => x.Date <= DateTime.Now).OrderBy(x => x.Date).ToList();
            if (readings.Count == 0) return Soap.Fault("Stanice " + id + " nemá žádná data");
            var last = readings.Last();

            XElement fields = new XElement(ns + "fields");
            foreach (XElement f in station.Elements("field"))
            {
                string name = (string)f.Attribute("name"), type = (string)f.Attribute("type");
                double scale = (double)f.Attribute("scale");
                double value = scale * (type == "Vitr"
                    ? readings.Where(x => x.Date.Date == last.Date.Date).Sum(x => (double?)x.E.Attribute(name) ?? 0)
                    : (double?)last.E.Attribute(name) ?? 0);
                string text = type == "Srazky" ? value.ToString("##0.0", cz) : type == "Smer" ? Compass(value) + " " + value.ToString("N0", cz) : value.ToString(cz);
                fields.Add(new XElement(ns + "StationField",
                    new XElement(ns + "ID", (int)f.Attribute("id")), new XElement(ns + "Name", name),
                    new XElement(ns + "Description", (string)f.Attribute("description")), new XElement(ns + "Unit", (string)f.Attribute("unit")),
                    new XElement(ns + "Type", type), new XElement(ns + "Scale", scale), new XElement(ns + "Text", text)));
            }
            return Soap.Reply(ns, "GetCurrentData", new XElement(ns + "GetCurrentDataResult", last.Date.ToString("s")), fields);
        }

        static string Compass(double degrees)
        {
            string[] sectors = { "S", "SV", "V", "JV", "J", "JZ", "Z", "SZ" };
            return sectors[(int)Math.Floor(((degrees % 360) + 22.5) / 45) % 8];
        }
    }
}
