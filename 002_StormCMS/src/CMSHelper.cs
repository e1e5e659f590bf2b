/*
 * Helper methods that templates and page code call to resolve translated text, find and cache
 * template files, track module controls within a request, walk menus, do VAT arithmetic and build
 * order-related scripts and callbacks. Phrases from up to three XML files are merged into one
 * application-cache dictionary keyed "Key_langcode", which every GetDictionary overload reads,
 * falling back to the default language. Module controls register through AddControl into a
 * per-request map in HttpContext.Items, and GetControl reads the same map with the same
 * "TypeName_ModuleKey" key, so registration must come first within a request. Most members need
 * HttpContext.Current and the StormCMSSystem binder.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Data.SqlTypes;
using System.Collections.Generic;
using System.Collections.Specialized;

using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.SessionState;
using System.Web.Caching;
using System.Web.Security;
using System.Web;

using System.Text;
using System.Linq;
using Newtonsoft.Json.Linq;

using System.Xml.Linq;

using DynamicObjects;
using StormCMS.Controls;

namespace StormCMS
{
	/// <summary>
	///		Helper functions called from templates (See IncludT, IncludC...)
	/// </summary>
    public class CMSHelper
    {
		/// <summary>
		/// Key of the per-request module control map in HttpContext.Items; it lives only for one
		/// request.
		/// </summary>
		internal const string CONTEXT_MODULECONTROL_LIST = "CONTEXT_MODULECONTROL_LIST";
		/// <summary>
		/// Key of the merged phrase dictionary in the application cache, shared by all requests.
		/// </summary>
		internal const string CONTEXT_LANGUAGE_DICTIONARY = "CONTEXT_LANGUAGE_DICTIONARY";

		/// <summary>
		/// Merges one XML file into d by joining each Phrase's Key attribute with each nested
		/// Language's lowercased Code, so Key "Save" with Code "CS" becomes "Save_cs". An existing
		/// entry is overwritten, so the file loaded later wins. Text is HTML-decoded before
		/// storing, and an empty file result leaves d unchanged.
		/// </summary>
		private static void loadDictionary(Dictionary<string, string> d, string file)
		{
			string s = StormCMSSystem.GetFileContent(file, false);
			
			if (!string.IsNullOrEmpty(s))
			{
				XDocument xdoc = XDocument.Parse(s);

				
				foreach (XElement phrase in xdoc.Descendants("Phrase"))
				{
					// A Phrase without a Key attribute, or a Language without Code, makes
					// Attribute return null and this line throw a NullReferenceException.
					string key = phrase.Attribute("Key").Value;

					foreach (XElement msg in phrase.Descendants("Language"))
					{
						string langCode = msg.Attribute("Code").Value;

						string entryKey = key + "_" + langCode.ToLower();
						if (d.ContainsKey(entryKey))
						{
							d[entryKey] = HttpUtility.HtmlDecode(msg.Value);
						}
						else
						{
							d.Add(entryKey, HttpUtility.HtmlDecode(msg.Value));
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the cached dictionary, or builds it when the entry is missing or evicted.
		/// Outside a request it returns null.
		/// </summary>
		public static Dictionary<string, string> dictionary
		{
			get
			{
				if (HttpContext.Current != null)
				{
					Dictionary<string, string> dict;

					if (HttpContext.Current.Cache[CONTEXT_LANGUAGE_DICTIONARY] != null)
					{
						dict = (Dictionary<string, string>)HttpContext.Current.Cache[CONTEXT_LANGUAGE_DICTIONARY];
						return dict;
					} 
					else
					{
						dict = new Dictionary<string, string>();
						string file1 = HttpContext.Current.Server.MapPath("/content/dictionary.xml");

						// Only the content file is watched, so editing it evicts the dictionary;
						// edits to the two admin files show up only after the one-day absolute
						// expiry.
						CacheDependency c1 = new CacheDependency(new string[] { file1 });

						// Load order sets priority: admin first, then admin_site, then content, so
						// a content phrase replaces the same key from either admin file.
						loadDictionary(dict, "/admin/dictionary.xml");
						loadDictionary(dict, "/admin_site/dictionary.xml");
						loadDictionary(dict, "/content/dictionary.xml");

						// The dictionary is cached only once it is filled, so a concurrent
						// request never reads it partly loaded.
						HttpContext.Current.Cache.Add(CONTEXT_LANGUAGE_DICTIONARY, dict, c1, DateTime.Now.AddDays(1), Cache.NoSlidingExpiration, CacheItemPriority.High, null);

						return dict;
					}
				}

				return null;
			}
		}

		/// <summary>
		/// Null until AddControl first creates the map in the current request, and always null
		/// outside a request.
		/// </summary>
		private static Dictionary<string, List<ModuleControl>> moduleControls
		{
			get
			{
				if (HttpContext.Current != null && HttpContext.Current.Items[CONTEXT_MODULECONTROL_LIST] != null)
				{

					return (Dictionary<string, List<ModuleControl>>)HttpContext.Current.Items[CONTEXT_MODULECONTROL_LIST];

				}
				return null;
			}
		}

		/// <summary>
		/// Files c under its runtime type name plus its ModuleKey, e.g. type X with ModuleKey
		/// "WM01" goes under "X_WM01". The map and each list are created on first use, and a
		/// control already present (by Contains equality) is not added again.
		/// </summary>
		public static void AddControl(ModuleControl c)
		{
			Dictionary<string, List<ModuleControl>> controls = moduleControls;

			if (controls == null)
			{
				controls = new Dictionary<string, List<ModuleControl>>();
				HttpContext.Current.Items.Add(CONTEXT_MODULECONTROL_LIST, controls);
			}
			string key = c.GetType().Name + "_" + c.ModuleKey;
			List<ModuleControl> list = null;

			controls.TryGetValue(key, out list);

			if (list == null)
			{
				list = new List<ModuleControl>();
				controls.Add(key, list);
			}

			if (!list.Contains(c))
			{
				list.Add(c);
			}

		}

        /// <summary>
        /// Find control on page using Control Name (or partial name) and View Id or Prefix. Do like "R_WM01"
        /// </summary>
        /// <returns></returns>
        public static ModuleControl[] GetControl(string name, string modulekey, Page page)
        {
			// Starts as an empty array so callers can loop without a null check. The name argument
			// must match the type name used by AddControl; page is not read.
			ModuleControl[] controls = new ModuleControl[0];
			Dictionary<string, List<ModuleControl>> controlsByKey = moduleControls;
			if (controlsByKey != null)
			{
				List<ModuleControl> coll = null;
				controlsByKey.TryGetValue(name + "_" + modulekey, out coll);
				if (coll != null)
				{
					controls = coll.ToArray();
				}
			}
			return controls;
		}

		/// <summary>
		/// Retreives object saved in Session
		/// === Warning !!! === Object should be stored as System.Object!
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public static object GetSessionItem(string key)
		{
			// Without a request or session state this returns null, the same result as an absent
			// key.
			if (HttpContext.Current != null && HttpContext.Current.Session != null)
			{
				return HttpContext.Current.Session[key];
			}
			return null;
		}

		/// <summary>
		/// Returns relative path to template file!
		/// </summary>
		/// <param name="baseFile"></param>
		/// <returns></returns>
		public static string GetTemplateFilename(string baseFile, params string[] prefixes)
		{
			// With no prefixes given, searches the current language's templates folder, then that
			// language's root, then the same two for the default language. The first virtual path
			// whose mapped file exists is returned, else an empty string.
			if (prefixes == null || prefixes.Length == 0)
			{
				prefixes = new string[]{
                    "/content/" + StormCMSSystem.Language + "/templates",
                    "/content/" + StormCMSSystem.Language,
                    "/content/" + StormCMSSystem.DefaultLanguage + "/templates",
                    "/content/" + StormCMSSystem.DefaultLanguage
                };
			}

			foreach (string prefix in prefixes)
			{
				// A baseFile starting with a slash counts as rooted, so Path.Combine returns it
				// unchanged and every prefix then tests the same path.
				string src = Path.Combine(prefix, baseFile);

				if (File.Exists(HttpContext.Current.Server.MapPath(src)))
				{
					return src;
				}
			}
			return "";
		}

		/// <summary>
		/// Finds the template file for Admin module of CMS (Pripadne pouzit obecnou metodu GetTemplateFileName, jen dat spravne parametry!)
		/// </summary>
		public static string GetAdminTemplate(string templateFile)
		{
			string fileContent = "";

			// Tries templateFile as given first; only when that file is missing does it search
			// AdminTemplates, then admin_site, each in the current language and then the default
			// language, templates subfolder before root.
			if (templateFile != "")
			{
				string basefile = templateFile;
				if (!File.Exists(MapPath(basefile)))
				{
					basefile = CMSHelper.GetTemplateFilename(basefile,
							"/AdminTemplates/" + StormCMSSystem.Language + "/templates",
							"/AdminTemplates/" + StormCMSSystem.Language,

							"/admin_site/" + StormCMSSystem.Language + "/templates",
							"/admin_site/" + StormCMSSystem.Language,

							"/AdminTemplates/" + StormCMSSystem.DefaultLanguage + "/templates",
							"/AdminTemplates/" + StormCMSSystem.DefaultLanguage,

							"/admin_site/" + StormCMSSystem.DefaultLanguage + "/templates",
							"/admin_site/" + StormCMSSystem.DefaultLanguage 
							);
				}

				// An empty result from the search leaves fileContent as "", and that is what the
				// method returns.
				if (!string.IsNullOrEmpty(basefile))
				{
					if (HttpContext.Current != null && HttpContext.Current.Cache != null)
					{
						// The cast of a cache miss yields null, which is what sends the next block
						// to read the file.
						fileContent = (string)HttpContext.Current.Cache[basefile];
					}

					if (fileContent == null)
					{
						fileContent = StormCMSSystem.GetFileContent(basefile, true);

						if (HttpContext.Current != null && HttpContext.Current.Cache != null)
						{
							// Caches the text under the resolved virtual path with a
							// VirtualPathProvider dependency, so editing the file evicts its
							// entry.
							HttpContext.Current.Cache.Insert(basefile, fileContent,
                                    System.Web.Hosting.HostingEnvironment.VirtualPathProvider.GetCacheDependency(basefile, new StringCollection{ basefile }, DateTime.Now));
						}

					}
				}
			}

			return fileContent;
		}


		/// <summary>
		/// Finds the template file from the content folder
		/// </summary>
		public static string GetFileTemplate(string templateFile)
		{
			string fileContent = "";

			// Same lookup and caching as GetAdminTemplate, but the fallback folders are the
			// content ones that GetTemplateFilename uses by default.
			if (templateFile != "")
			{
				string basefile = templateFile;
				if (!File.Exists(MapPath(basefile)))
				{
					basefile = CMSHelper.GetTemplateFilename(basefile,
							"/content/" + StormCMSSystem.Language + "/templates",
							"/content/" + StormCMSSystem.Language,
							"/content/" + StormCMSSystem.DefaultLanguage + "/templates",
							"/content/" + StormCMSSystem.DefaultLanguage
							);
				}

				if (!string.IsNullOrEmpty(basefile))
				{
					if (HttpContext.Current != null && HttpContext.Current.Cache != null)
					{
						fileContent = (string)HttpContext.Current.Cache[basefile];
					}
					if (fileContent == null)
					{
						fileContent = StormCMSSystem.GetFileContent(basefile, true);

						if (HttpContext.Current != null && HttpContext.Current.Cache != null)
						{
							HttpContext.Current.Cache.Insert(basefile, fileContent,
                                    System.Web.Hosting.HostingEnvironment.VirtualPathProvider.GetCacheDependency(basefile, new StringCollection { basefile }, DateTime.Now));
						}

					}
				}
			}

			return fileContent;
		}

		/// <summary>
		/// Give physical path
		/// </summary>
		public static string MapPath(string virtualPath)
		{
			// Needs a current request; outside one HttpContext.Current is null and this throws.
			return HttpContext.Current.Server.MapPath(virtualPath);
		}

		/// <summary>
		/// Each shorter overload fills in the site language and allowEdit false, then calls the
		/// three-argument form.
		/// </summary>
		public static string GetDictionary(object key)
		{
			return GetDictionary(key, StormCMSSystem.Language, false);
		}

		public static string GetDictionary(object key, bool allowEdit)
		{
			return GetDictionary(key, StormCMSSystem.Language, allowEdit);
		}

		public static string GetAdminDictionary(object key)
		{
			return GetAdminDictionary(key, false);
		}

		public static string GetAdminDictionary(object key, bool allowEdit)
		{
			// Admin text follows the logged-in user's own Language setting, and the site language
			// when nobody is logged in.
			string lang = StormCMSSystem.Language;

			if (StormCMSSystem.LoggedUser != null)
			{
				lang = StormCMSSystem.LoggedUser.Language;
			}
			return GetDictionary(key, lang, allowEdit);
		}

		public static string GetDictionary(object key, string langCode)
		{
			return GetDictionary(key, langCode, false);
		}

		/// <summary>
		/// Tries "key_lang", then "key_default", and otherwise returns "#key" as a visible marker.
		/// Example: key "Save", langCode "EN", default "cs" tries "Save_en", then "Save_cs", and
		/// returns "#Save" if neither exists. Outside a request the dictionary is null, so this
		/// needs HttpContext.
		/// </summary>
		public static string GetDictionary(object key, string langCode, bool allowEdit)
		{
			Dictionary<String, String> d = dictionary;
			string ret = "#" + key;
			string entryKey = key + "_" + langCode.ToLower();
			if (d.ContainsKey(entryKey))
			{
				ret = d[entryKey];
			}
			else
			{
				entryKey = key + "_" + StormCMSSystem.DefaultLanguage.ToLower();
				if (d.ContainsKey(entryKey))
				{
					ret = d[entryKey];
				}
			}
			if (allowEdit)
			{
				// Only Administrators or Managers get the edit marker; other users see the plain
				// text even when allowEdit is true.
				if (StormCMSSystem.LoggedUser != null && StormCMSSystem.LoggedUser.IsInGroups(false, "Administrators", "Managers"))
				{
					string editUrl = "/admin/dictionary.aspx?key=" + HttpUtility.UrlEncode(Convert.ToString(key)) + "&backUrl=" + HttpUtility.UrlEncode(Convert.ToString(UrlHelper.OriginalUrl));
					// The URL is JavaScript-string-encoded for the quoted literal and then
					// HTML-attribute-encoded on the next line, because the script sits inside an
					// onclick attribute.
					string onClick = "document.location='" + HttpUtility.JavaScriptStringEncode(editUrl) + "';return false;";
					ret = "<span class=\"dictionary-edit\" onclick=\"" + HttpUtility.HtmlAttributeEncode(onClick) + "\" >#" + HttpUtility.HtmlEncode(Convert.ToString(key)) + "</span>" + ret;
				}
			}


			return ret;

		}


		public static void AddToHead(System.Web.UI.Page p, string code)
		{
			// The code is added unencoded. Page.Header is null unless the page has a server-side
			// head element.
			p.Header.Controls.Add(new LiteralControl(code));
		}

		/// <summary>
		/// True when the ids are equal or parentMenuId appears anywhere on the WM01_WM01_id chain
		/// going up from slaveMenuId. Example: 5 links to 3, 3 links to 1; with parent 1, menu 5's
		/// link is 3, so it steps to 3, whose link is 1, giving true. The loop ends when a link
		/// object is null.
		/// </summary>
		public static bool IsParentMenu(int slaveMenuId, int parentMenuId)
		{
			if (slaveMenuId == parentMenuId) return true;

			bool parent = false;
			for (DObject o = StormCMSSystem.Binder.GetObject("WM01_Menu", slaveMenuId); o != null; o = o["WM01_WM01_id"].LinkObject)
			{
				if (o["WM01_WM01_id"].AsInt32N == parentMenuId)
				{
					parent = true;
					break;
				}
			}

			return parent;
		}

		/// <summary>
		/// Find recursively MenuSelectControl
		/// </summary>
		private static Control findMenuSelect(Control parent, string moduleKey)
		{
			// All direct children are checked before any recursion, so a match at a shallower
			// level wins over a deeper one found first in tree order.
			foreach (Control c in parent.Controls)
			{
				if (c is CMMenuSelectControl)
				{
					string key = ((CMMenuSelectControl)c).ModuleKey;

					if (key == moduleKey)
					{
						return c;
					}
					else if (key.EndsWith("*") && moduleKey.StartsWith(key.Replace("*", "")) )
					{
						return c;
					}
				}
			}
			foreach (Control c in parent.Controls)
			{
				Control cc;
				if ((cc = findMenuSelect(c, moduleKey)) != null)
				{
					return cc;
				}
			}
			return null;

		}
		
		/// <summary>
		/// Returns actually selected menu from Querystring or from selected Menu control.
		/// </summary>
		public static DObject GetSelectedMenu(Page page, string requestName, string modulekey)
		{
			//Parent Menu from querystring or from menu control
			if (!string.IsNullOrEmpty(page.Request[requestName]))
			{
				// A non-empty request value takes priority over any menu select control on the
				// page.
				return StormCMSSystem.Binder.GetObject("WM01_Menu", page.Request[requestName]);
			}
			else
			{
				Control c;
				if ((c = findMenuSelect(page, modulekey)) != null)
				{
					if (c is CMMenuSelectControl)
					{
						// Uses the MenuId of the first matching menu select control that
						// findMenuSelect finds.
						return StormCMSSystem.Binder.GetObject("WM01_Menu", ((CMMenuSelectControl)c).MenuId);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Retrieves a full path from current domain for uploaded file from StormCMSSystem
		/// </summary>
		/// <param name="src">A file identification in StormCMSSystem</param>
		/// <returns></returns>
		public static string GetUploadedFilePath(string src)
		{
			string uri = src;

			// src may have the form "path#caption"; only the part before the first "#" is turned
			// into a virtual path.
			if (src.Contains("#"))
			{
				uri = src.Split("#".ToCharArray())[0];
			}

			return StormCMSSystem.GetVirtualPath(uri);
		}
		/// <summary>
		/// Retrieves a name of source file for uploaded file from StormCMSSystem
		/// </summary>
		/// <param name="src">A file identification in StormCMSSystem</param>
		/// <returns></returns>
		public static string GetUploadedFileName(string src)
		{
			string caption = "";

			// Returns the text after "#", e.g. "/files/a.pdf#Price list" gives "Price list";
			// without "#" the result is "".
			if (src.Contains("#"))
			{
				caption = src.Split("#".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[1];
			}

			return caption;
		}

		/// <summary>
		/// Vrati nejvetsi hodnotu dane dane
		/// </summary>
		/// <returns></returns>
		public static double GetHighVat()
		{
			// Zero rates are filtered out, so the highest and lowest here are taken among positive
			// rates only, from the first row of the sorted result.
			return StormCMSSystem.Binder["WM28_Vat"].Where("WM28_Rate > 0").Order("WM28_Rate DESC").Objects[0]["Rate"].AsDoubleN;
		}

		/// <summary>
		/// Vrati nejmensi hodnotu dane dane
		/// </summary>
		/// <returns></returns>
		public static double GetLowVat()
		{
			return StormCMSSystem.Binder["WM28_Vat"].Where("WM28_Rate > 0").Order("WM28_Rate ASC").Objects[0]["Rate"].AsDoubleN;
		}

		/// <summary>
		/// Vrati ID nejvetsi hodnotu dane ze seznamu.
		/// </summary>
		/// <returns></returns>
		public static int GetHighVatId()
		{
			return (int)StormCMSSystem.Binder["WM28_Vat"].Where("WM28_Rate > 0").Order("WM28_Rate DESC").Objects[0].PrimaryKey;
		}

		/// <summary>
		/// Vrati ID nejmensi hodnotu dane ze seznamu.
		/// </summary>
		/// <returns></returns>
		public static int GetLowVatId()
		{
			return (int)StormCMSSystem.Binder["WM28_Vat"].Where("WM28_Rate > 0").Order("WM28_Rate ASC").Objects[0].PrimaryKey;
		}

		/// <summary>
		/// Gross price is the net price plus the VAT from GetVatFromPriceWithoutVat, with that VAT
		/// already rounded up.
		/// </summary>
		public static double GetPriceWithVat(double priceWithoutTax, int vatId, int precision)
		{
			return priceWithoutTax + GetVatFromPriceWithoutVat(priceWithoutTax, vatId, precision);
		}

		/// <summary>
		/// Net price is the gross price minus the rounded-up VAT part of it, so the net figure is
		/// rounded down by the same step.
		/// </summary>
		public static double GetPriceWithoutVat(double priceWithTax, int vatId, int precision)
		{
			return priceWithTax - GetVatFromPriceWithVat(priceWithTax, vatId, precision);
		}

		/// <summary>
		/// Vrati castku dane z ceny bez dane
		/// </summary>
		/// <param name="priceWithoutTax"></param>
		/// <param name="vatId"></param>
		/// <param name="precision"></param>
		/// <returns></returns>
		public static double GetVatFromPriceWithoutVat(double priceWithoutTax, int vatId, int precision)
		{
			DObject o = StormCMSSystem.Binder.GetObject("WM28_Vat", vatId);

			if (o == null) throw new Exception("VAT object id: " + vatId + " not found");

			// The stored rate is a percentage; 21 becomes 0.21.
			double vat = o["Rate"].AsDoubleN/100;

			double pow = Math.Pow(10, precision);

			// Rounds up to precision decimals. Example: 99.99 at 21% with precision 2 is 99.99 ×
			// 0.21 = 20.9979, which is 2099.79 after × 100; ceiling gives 2100, so the result is
			// 21.00.
			return Math.Ceiling(pow * priceWithoutTax * vat) / pow;
		}

		/// <summary>
		/// Vrati castku dane z ceny s danou
		/// </summary>
		/// <param name="priceWithTax"></param>
		/// <param name="vatId"></param>
		/// <param name="precision"></param>
		/// <returns></returns>
		public static double GetVatFromPriceWithVat(double priceWithTax, int vatId, int precision)
		{
			DObject o = StormCMSSystem.Binder.GetObject("WM28_Vat", vatId);

			if (o == null) throw new Exception("VAT object id: " + vatId + " not found");

			double vat = o["Rate"].AsDoubleN / 100;

			double pow = Math.Pow(10, precision);

			// The VAT part of a gross price is gross × r / (1 + r). Example: 121 at 21% is 121 ×
			// 0.21 / 1.21 = 21, so the result is 21.00 at precision 2.
			return Math.Ceiling(pow * vat * priceWithTax / (1d + vat)) / pow;
		}

		/// <summary>
		/// Allows to read a file which is in any supported encoding and returns a string with data in UTF8
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		public static string ReadFileAsUtf8(string fileName)
		{
			Encoding encoding = Encoding.Default;
			string text = string.Empty;

			using (StreamReader sr = new StreamReader(fileName, Encoding.Default))
			{
				text = sr.ReadToEnd();
				// CurrentEncoding is read only after ReadToEnd, once any byte order mark has been
				// detected; without one it stays Encoding.Default.
				encoding = sr.CurrentEncoding;
				sr.Close();
			}

			if (encoding == Encoding.UTF8)
			{
				return text;
			}
			else
			{
				// For other encodings the text is encoded back to bytes in the detected encoding,
				// converted to UTF-8 bytes and decoded again.
				byte[] sourceBytes = encoding.GetBytes(text);
				byte[] utf8Bytes = Encoding.Convert(encoding, Encoding.UTF8, sourceBytes);
				return Encoding.UTF8.GetString(utf8Bytes);
			}
		}

		/// <summary>
		/// Returns the total amount of all variants of a product
		/// </summary>
		/// <returns></returns>
		public double GetTotalAmount(DObject product)
		{
			// A null product gives 0. If WM34_Variant slaves exist, their Amounts are summed (2
			// and 3 give 5) and the product's own Amount is ignored; otherwise that own Amount is
			// returned.
			if (product == null) return 0d;
			
			DObjectList variants = product.Slaves["WM34_Variant", ""];

			if (variants.Count > 0)
			{
				double amount = 0d; 
				foreach (DObject p in variants )
				{ 
					amount += p["Amount"].AsDoubleN;
				}
				return amount;
			}
			else
			{
				return product["Amount"].AsDoubleN;
			}
		}

		public bool FileExists(string url)
		{
			if (File.Exists(url))
			{
				return false;
			} 
			else if (File.Exists(MapPath(url)))
			{
				return true;
			} 
			else
			{
				return false;
			}
		}

		public void HeurekaOvereno(string requestOrderId, string key)
		{
			// The raw id is passed through UrlHelper.GetParam before the lookup, and a missing
			// order throws instead of returning quietly.
			DObject order = StormCMSSystem.Binder.GetObject("WM07_Order", UrlHelper.GetParam(requestOrderId));
			if (order == null)
			{
				throw new Exception("Objednávka nebyla nalezena.");
			}
			this.HeurekaOvereno(order, key);
		}

		/// <summary>
		/// Ověřeno zákazníky.
		/// </summary>
		/// <param name="order">objednavka</param>
		/// <param name="key">klic pro ověřeno zákazníky</param>
		/// <returns></returns>
		public void HeurekaOvereno(DObject order, string key)
		{
			// The base URL comes from app settings, with a built-in default. Its {Email} and
			// {Number} placeholders are left for order.ToString(url) to fill from the order.
			string url = (System.Web.Configuration.WebConfigurationManager.AppSettings["HeurekaUrl"] ?? "http://www.heureka.cz/direct/dotaznik/objednavka.php") + "?id=" + key + "&email={Email}&orderid={Number}";
			url = order.ToString(url);

			// Each order line adds one itemId[] value: its variant id WM34_id when set, otherwise
			// the order line's own primary key.
			foreach (DObject product in order.Slaves["WM08_OrderProduct", ""])
			{
				if (product["WM34_id"].IsNullOrDBNull)
				{
					url += "&itemId[]=" + product.PrimaryKey;
				}
				else
				{
					url += "&itemId[]=" + product["WM34_id"].AsInt32N;
				}
			}
			// The key is masked in logged URLs. An empty key skips the Replace, which would throw
			// ArgumentException for an empty search string.
			string logUrl = string.IsNullOrEmpty(key) ? url : url.Replace(key, "***");
			try
			{
				string res = StormCMSSystem.RecieveUrl(url, false); //heureka overeno zakazniky posila i v xmlhttprequestu a ocekava pouze 0 nebo 200 jako status, to ale nelze uplne spolehlive rozeznat

				// Any reply other than "ok", compared without case, is logged. Failures, including
				// exceptions, are only logged and never rethrown, so the caller carries on.
				if (res.ToLower() != "ok")
				{
					StormCMSSystem.LogException(new Exception(string.Format("Chyba služby 'Heureka - ověřeno zákazníky': {0}, url: {1} ", res, logUrl)));
				}
			}
			catch (Exception x)
			{
				StormCMSSystem.LogException(new Exception(string.Format("Chyba služby 'Heureka - ověřeno zákazníky': {0}, url: {1} ", x.Message, logUrl)));
			}
		}

		/// <summary>
		/// Google analytics scripty
		/// </summary>
		/// <param name="order">objednavka</param>
		/// <param name="key">ucet Google Analytics</param>
		/// <returns></returns>
		public string GoogleEcommerce(DObject order, string key, string shopName, string city, string country)
		{
			StringBuilder ret = new StringBuilder();

			// Emits the tracker's account and pageview calls, one _addTrans for the order and one
			// _addItem per order line. Text values are JavaScript-string-encoded; the total uses
			// one decimal and line values two, with plain spaces removed from the formatted
			// numbers.
			ret.AppendFormat(@"
			  <script type=""text/javascript"">

			  var _gaq = _gaq || [];
			  _gaq.push(['_setAccount', '{0}']);
			  _gaq.push(['_trackPageview']);
			  ", key);

			ret.AppendFormat(@"
			  _gaq.push(['_addTrans',
			    '{0}',           // transaction ID - required
			    '{1}',  // affiliation or store name
			    '{2}',          // total - required
			    '',           // tax
      			'',          // shipping
			    '{3}',       // city
			    '',     // state or province
			    '{4}'             // country
			  ]);
			  "
				, order.PrimaryKey, HttpUtility.JavaScriptStringEncode(shopName), order["PriceWithTax"].AsDoubleN.ToString("N1").Replace(" ", ""), HttpUtility.JavaScriptStringEncode(city), HttpUtility.JavaScriptStringEncode(country));


			foreach (DObject product in order.Slaves["WM08_OrderProduct", ""])
			{
				string code = product["Code"].AsStringN;
				if (string.IsNullOrEmpty(code))
				{
					// Lines without a Code use their primary key as the SKU, since the tracker
					// requires one.
					code = product.PrimaryKey + "";
				}

				ret.AppendFormat(@"
				
				  _gaq.push(['_addItem',
				    '{0}',           // transaction ID - required
				    '{1}',           // SKU/code - required
				    '{2}',        // product name
				    '{3}',   // category or variation
				    '{4}',          // unit price - required
				    '{5}'               // quantity - required
				  ]);
				", order.PrimaryKey, HttpUtility.JavaScriptStringEncode(code), HttpUtility.JavaScriptStringEncode(product["Name"].AsStringN), HttpUtility.JavaScriptStringEncode(product["Variant"].AsStringN), product["PriceWithTax"].AsDoubleN.ToString("N2").Replace(" ", ""), product["Amount"].AsDoubleN.ToString("N2").Replace(" ", ""));
			}

			// Append rather than AppendFormat is needed here: the braces of the function body
			// would make AppendFormat throw a FormatException.
			ret.Append(@"
			  _gaq.push(['_trackTrans']); //submits transaction to the Analytics servers
			
			  (function() {
			    var ga = document.createElement('script'); ga.type = 'text/javascript'; ga.async = true;
			    ga.src = ('https:' == document.location.protocol ? 'https://ssl' : 'http://www') + '.google-analytics.com/ga.js';
			    var s = document.getElementsByTagName('script')[0]; s.parentNode.insertBefore(ga, s);
			  })();
			
			</script>
			");

			return ret.ToString();
		}
		public static DObject GetUserContact(DObject user)
		{
			// user must not be null, and its PrimaryKey must unbox to an int.
			return GetUserContact((int)user.PrimaryKey);
		}

		/// <summary>
		/// VraTi kontaktni adresu daneho zakaznika.
		/// </summary>
		/// <param name="userId">ID zakaznika</param>
		/// <returns></returns>
		public static DObject GetUserContact(int userId)
		{
			// Returns the first WM16_Contact whose WM16_SD21_id equals userId, or null when none
			// exists.
			ISelect sel = StormCMSSystem.Binder["WM16_Contact"].Where("WM16_SD21_id={0}", userId);
			if (sel.Objects.Count > 0)
			{
				return sel.Objects[0];
			}
			else
			{
				return null;
			}
		}
    }
}
