/*
 * Dispatches AJAX actions named by a string to static handlers. The handlers read request
 * parameters, load or save dynamic objects through the system binders, and write a text or JSON
 * reply straight to the response. ProcessRequestStatic lower-cases the action, turns off caching,
 * and routes to one branch. Rating is handled inline and the other actions by private methods.
 * Most handlers finish with Response.End, which ends the request by throwing ThreadAbortException;
 * the dispatcher rethrows that exception and turns any other failure into a plain error text. The
 * e-mail confirmation handlers share getMailConfirm for the record lookup and SendJSON for the
 * reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using EvnoTia;
using DynamicObjects;
using System.Web.UI;
using System.Net;
using System.Web.Util;
using System.IO;
using System.Globalization;
using System.Web.Script.Serialization;

namespace StormCMS
{
	/// <summary>
	/// Handler pro ajaxove volani
	/// </summary>
	public class AjaxHandler
	{
		/// <summary>
		/// Staticka metoda pro synchronni AJAX volani
		/// </summary>
		/// <param name="action">Akce pro AS</param>
		/// <param name="context">Kontext</param>
		/// <returns>Vraci true pokud byla akce -action- uspesne provedena</returns>
		public static bool ProcessRequestStatic(string action, HttpContext context)
		{
			// One try covers every branch, so a failure in any handler becomes a text reply. Its
			// status stays 200, so the client has to inspect the body to detect an error.
			try
			{
				// Replies depend on current data and session state, so both calls keep browsers
				// and proxies from reusing an earlier answer.
				context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
				context.Response.Cache.SetNoStore();

				// Matching ignores case, so 'AJAX_Rating' and 'ajax_rating' reach the same branch.
				string ac = action.ToLower();

				if (ac == "ajax_rating")
				{
					//Rating
					string obName = context.Request["ObjectName"];
					string objId = context.Request["ObjectId"];

					string ratingProperty = context.Request["RatingProperty"];
					string ratingCountProperty = context.Request["RatingCountProperty"];

					string _rating = context.Request["Rating"];
					_rating = _rating.Replace(",", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
					_rating = _rating.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

					DynamicObjects.DObject ob = StormSystem.Binder.GetObject(obName, objId);

					// When no object matches, nothing is written and the dispatcher still returns
					// true.
					if (ob != null)
					{
						double count = ob[ratingCountProperty].AsDoubleN;
						double rating = ob[ratingProperty].AsDoubleN;
						// Running mean: the stored average times the stored count, plus the new
						// value, divided by count+1. Example: an average of 4 from 3 votes plus a
						// new 2 gives (12+2)/4 = 3.5.
						rating = ((rating * count) + Convert.ToDouble(_rating)) / (count + 1);

						ob[ratingCountProperty].Value = count + 1;
						ob[ratingProperty].Value = rating;

						ob.Save();

						// The new raw average is kept both in session and in a cookie, keyed by
						// 'rating_', the lower-cased object name, '_' and the id.
						context.Session["rating_" + obName.ToLower() + "_" + objId] = rating;
						context.Response.Cookies["rating_" + obName.ToLower() + "_" + objId].Value = rating.ToString();

						// RatingTimeout is in minutes. Without it the cookie gets no expiry and so
						// lasts only for the browser session.
						if (context.Request["RatingTimeout"] != null)
						{
							context.Response.Cookies["rating_" + obName.ToLower() + "_" + objId].Expires = DateTime.Now.AddMinutes(double.Parse(context.Request["RatingTimeout"]));
						}

						context.Response.Clear();
						context.Response.ContentType = "text/plain";
						// Rating is the Bayesian average that MathHelper computes from the saved
						// object; RawRating is the plain mean. Commas become dots so the numbers
						// stay valid JSON decimals under cultures that print a comma.
						context.Response.Write("{\"Rating\" : " + MathHelper.BayesianAvarege(ob, ratingProperty, ratingCountProperty).ToString().Replace(",", ".")
							+ ",\"Count\" : " + (count + 1).ToString() + ",\"RawRating\" : " + rating.ToString().Replace(",", ".") + "}");

						context.Response.End();
					}
				}
				else if (ac == "ajax_addtobasket")
				{
					addToBasket(context);
				}
				else if (ac == "ajax_moveimage")
				{
					moveImage(context);
				}
				else if (ac == "ajax_getobject")
				{
					getObject(context);
				}
				else if (ac == "ajax_campaign")
				{
					getCampaign(context);
				}
				else if (ac == "ajax_addcontact")
				{
					addContact(context);
				}
				else if (ac == "ajax_upload")
				{
					ajaxUpload(context);
				}
				else if (ac == "ajax_template")
				{
					ajaxGetTemplate(context);
				}
				else if (ac == "ajax_mailconfirm")
				{
					ajaxMailConfirm(context);
				}
				else if (ac == "ajax_checkmailconfirm")
				{
					ajaxCheckMailConfirm(context);
				}
				else if (ac == "ajax_checkuserconfirm")
				{
					ajaxCheckUserConfirm(context);
				}
				else
				{
					context.Response.Clear();
					context.Response.ContentType = "text/html; charset=utf-8;";
					context.Response.StatusCode = 200;
					context.Response.Write("Neplatný typ akce pro AJAX: '" + action + "'");
					context.Response.End();
					return false;
				}
				return true;
			}
			catch (System.Threading.ThreadAbortException)
			{
				// Response.End signals completion with this exception. Rethrowing it keeps the
				// general handler below from clearing a reply that is already finished.
				throw;
			}
			catch (Exception ex)
			{
				// Any other failure replaces whatever was written with the exception type and
				// message, and the response is not ended.
				context.Response.Clear();
				context.Response.ContentType = "text/html; charset=utf-8;";
				context.Response.StatusCode = 200;
				context.Response.Write("Chyba akce AJAX: '" + action + "' : " + ex.GetType() + " - " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Serializes obj and writes it. The content type is application/json only when the Accept
		/// value contains it, and text/plain otherwise. Vary: Accept tells caches that the type
		/// depends on that header.
		/// </summary>
		private static void SendJSON(HttpContext context, object obj, bool endresponse)
		{
			var serializer = new JavaScriptSerializer();
			string json = serializer.Serialize(obj);
			context.Response.AddHeader("Vary", "Accept");
            try
            {
                // Request[...] also searches server variables, so HTTP_ACCEPT yields the Accept
                // header. When the header is absent, Contains is called on null and throws, and
                // the catch falls back to text/plain.
                if (context.Request["HTTP_ACCEPT"].Contains("application/json"))
                    context.Response.ContentType = "application/json";
                else
                    context.Response.ContentType = "text/plain";
            }
            catch
            {
                context.Response.ContentType = "text/plain";
            }
            context.Response.Write(json);
            if (endresponse)
                context.Response.End();
		}

		/// <summary>
		/// Renders a named file template with parameters from 'params' and, optionally, one object,
		/// then writes the result as the whole reply.
		/// </summary>
		private static void ajaxGetTemplate(HttpContext context)
		{
			string templateName = context.Request["template"];
			if (string.IsNullOrEmpty(templateName)) throw new Exception("Parameter 'template' must be given.");
			string template = CMSHelper.GetFileTemplate(templateName);
			Dictionary<string, object> pars = new Dictionary<string, object>();
			if (!string.IsNullOrEmpty(context.Request["params"]))
			{
				// StringHelper.SplitDictionary splits 'params' into key/value pairs, which are
				// copied into the parameters handed to the template.
				var dict = StringHelper.SplitDictionary(context.Request["params"]);
				foreach (var kv in dict)
					pars.Add(kv.Key, kv.Value);
			}

			DynamicObjects.DObject ob = null;
			// The object is loaded only when objectname is given; objectid is passed to the binder
			// as received.
			if (!string.IsNullOrEmpty(context.Request["objectname"]))
			{
				ob = StormCMSSystem.Binder.GetObject(context.Request["objectname"], context.Request["objectid"]);
			}
			template = StormCMSSystem.FormatTemplate(UrlHelper.CurrentPage, template,ob,pars);
			context.Response.Clear();
			context.Response.Write(template);
			context.Response.End();
		}

		/// <summary>
		/// Returns the first WM41_EmailConfirm record for the trimmed, lower-cased e-mail, or none.
		/// An empty module key matches only rows whose module key is NULL, so confirmations for
		/// different modules stay apart.
		/// </summary>
		private static DObject getMailConfirm(string email, string modulekey)
		{
			ISelect sel = StormCMSSystem.Binder["WM41_EmailConfirm"].Where("WM41_Email={0}", email.Trim().ToLower());
			if (string.IsNullOrEmpty(modulekey))
			{
				sel = sel.Where("WM41_ModuleKey IS NULL");
			}
			else
			{
				sel = sel.Where("WM41_ModuleKey={0}", modulekey);
			}
			return sel.Objects.FirstOrDefault();
		}

		private static void ajaxCheckMailConfirm(HttpContext context)
		{
			string email = context.Request["email"];
			if (string.IsNullOrEmpty(email)) throw new Exception("Email cannot be empty.");
			email = email.Trim().ToLower();
			// A missing ModuleKey stays empty, which getMailConfirm treats as the NULL module key.
			string mk = "";
			if (!string.IsNullOrEmpty(context.Request["ModuleKey"])) mk = context.Request["ModuleKey"];
			var ob = getMailConfirm(email, mk);

			// A found record reports its stored date, URL and IP; otherwise only IsVerified false
			// is sent.
			if (ob != null)
			{
				SendJSON(context, new { IsVerified = true, Date = ob["Date"].AsDateTime, Url = ob["Url"].AsStringN, IP = ob["IP"].AsStringN }, true);
			}
			else
			{
				SendJSON(context, new { IsVerified = false }, true);
			}
		}

		private static void ajaxCheckUserConfirm(HttpContext context)
		{
			string userName = context.Request["username"];
			if (string.IsNullOrEmpty(userName)) throw new Exception("UserName cannot be empty.");
			// The contact is matched through its linked user row. Both sides are trimmed and
			// upper-cased, so the comparison ignores case and surrounding spaces.
			var contact = StormCMSSystem.Binder["WM16_Contact"].Where("wm16_SD21_id in (select sd21_id from sd21_user where upper(LTRIM(RTRIM(SD21_UserName)))={0})",
				userName.Trim().ToUpper()).Objects.FirstOrDefault();
			if (contact != null && !string.IsNullOrEmpty(contact["Email"].AsStringN))
			{
				// User confirmations are looked up under the fixed module key 'Users'.
				DObject ob = getMailConfirm(contact["Email"].AsStringN, "Users");
				if (ob != null)
				{
					SendJSON(context, new { IsVerified = true, ConfirmExists = true, Date = ob["Date"].AsDateTime, Url = ob["Url"].AsStringN, IP = ob["IP"].AsStringN }, true);
				}
				else
				{
					// Here ConfirmExists means a contact with an e-mail was found, not a
					// confirmation record; the contact's e-mail and name are returned with it.
					SendJSON(context, new { IsVerified = false, ConfirmExists = true, Email = contact["Email"].AsStringN, Name = contact["WM16_Name"].AsStringN }, true);
				}
			}
			else
			{
				SendJSON(context, new { IsVerified = false, ConfirmExists = false }, true);
			}
		}

		private static void ajaxMailConfirm(HttpContext context)
		{
			string email = context.Request["email"];
			if (string.IsNullOrEmpty(email)) throw new Exception("Email cannot be empty.");
			email = email.Trim().ToLower();
			string url = context.Request["url"];
			if (string.IsNullOrEmpty(url)) throw new Exception("Url cannot be empty.");
			string mk = "";
			if (!string.IsNullOrEmpty(context.Request["ModuleKey"])) mk = context.Request["ModuleKey"];
			var ob = getMailConfirm(email, mk);
			// A record is created only on the first call. Repeated calls for the same e-mail and
			// module key keep the original date, URL and IP.
			if (ob == null)
			{
				ob = StormCMSSystem.Binder.NewObject("WM41_EmailConfirm");
				ob["Date"].Value = DateTime.Now;
				ob["Email"].Value = email;
				ob["Url"].Value = url;
				if (!string.IsNullOrEmpty(mk)) ob["ModuleKey"].Value = mk;
				ob["Name"].Value = context.Request["Name"];
				// The X-Forwarded-For header is preferred, so a client behind a proxy is recorded
				// by its forwarded address; REMOTE_ADDR is the fallback.
				var ip = context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
				if (string.IsNullOrEmpty(ip)) ip = context.Request.ServerVariables["REMOTE_ADDR"];
				ob["IP"].Value = ip;
				ob.Save();
			}

			// Confirmed is always true. Date is the stored date, which for a repeated call is
			// earlier than now.
			SendJSON(context, new { Confirmed = true, Date = ob["Date"].AsDateTime }, true);
		}

		private static void addContact(HttpContext context)
		{
			string status = "Error";
			string errorMessage = "";

			if (!string.IsNullOrEmpty(context.Request["email"]))
			{
				// The value is passed through UrlDecode before the format check.
				string email = System.Web.HttpUtility.UrlDecode(context.Request["email"]);

				if (StormCMSSystem.CheckEmailValid(email))
				{
					string modulekey = "";
					if (!string.IsNullOrEmpty(context.Request["ModuleKey"]))
					{
						modulekey = context.Request["ModuleKey"];
					}
					// With a null result the status stays Error and the message stays empty.
					DynamicObjects.DObject ob = StormCMSSystem.AddContact(email, modulekey, true);
					if (ob != null)
					{
						// Each field name loses its first five characters and is looked up in the
						// request under that short name; for example, a field 'WM16_Phone' reads
						// the parameter 'Phone'. A request value fills a field only when the field
						// is still empty, so existing data is kept; Id and Activity are skipped.
						foreach (DynamicObjects.DFieldDefinition fd in ob.Definition.Fields.Values)
						{
							string name = fd.Name.Substring(5);
							if (name.ToLower() == "id" || name.ToLower() == "activity")
								continue;
							if (!string.IsNullOrEmpty(context.Request[name]) && ob[name].IsNullOrDBNull)
							{
								ob[name].Value = context.Request[name];
							}
						}
						ob.Save();
						status = "OK";
					}
				}
				else
				{
					errorMessage = "Chybný formát e-mailu";
				}
			}
			else
			{
				errorMessage = "Chybí parametr požadavku 'email'.";
			}

			context.Response.Clear();
			context.Response.ContentType = "text/plain";
			// Status is OK or Error. Message is empty on success and also when AddContact returned
			// null.
			context.Response.Write("{'Status' : '" + status + "','Message' : '" + errorMessage + "'}");
			context.Response.End();
		}

		private static void addReservation(HttpContext context)
		{
			int id = Convert.ToInt32(context.Request["Id"]);
			string modulekey = context.Request["ModuleKey"];

			string _reservation = context.Request["Reservation"];
			if (_reservation.Contains("_"))
			{
				_reservation = _reservation.Substring(_reservation.LastIndexOf("_"));
			}
		}

		/// <summary>
		/// Fetches the page at the CampaignUrl app setting, or at a built-in default, and copies
		/// its body into the reply without ending the response.
		/// </summary>
		private static void getCampaign(HttpContext context)
		{
			System.Net.HttpWebRequest webrequest = (System.Net.HttpWebRequest)WebRequest.Create(System.Web.Configuration.WebConfigurationManager.AppSettings["CampaignUrl"] ?? "http://localhost/webprojects/campaign.aspx");

			using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)webrequest.GetResponse())
			{
				StreamReader sr = new StreamReader(response.GetResponseStream());
				context.Response.Write(sr.ReadToEnd());
			}
		}

		private static void moveImage(HttpContext context)
		{
			int sourceId = Convert.ToInt32(context.Request["SourceId"]);
			int destId = Convert.ToInt32(context.Request["DestId"]);
		}

		private static void setProperty(HttpContext context)
		{
			string obName = context.Request["ObjectName"];
			string propName = context.Request["PropertyName"];
			int objId = Convert.ToInt32(context.Request["ObjectId"]);
		}

		private static void addToBasket(HttpContext context)
		{
			string v = "";
			string m = "";

			// c holds the requested count on the way in and the basket's count on the way out; -1
			// marks a failure in the reply.
			double c = -1;

			try
			{
				int productId = Convert.ToInt32(context.Request["Id"]);
				string modulekey = context.Request["ModuleKey"];
				// PriceId and VariantId default to -1 when they are not sent.
				int priceId = -1;
				if (!string.IsNullOrEmpty(context.Request["PriceId"]))
				{
					priceId = Convert.ToInt32(context.Request["PriceId"]);
				}
				int variantId = -1;
				if (!string.IsNullOrEmpty(context.Request["VariantId"]))
				{
					variantId = Convert.ToInt32(context.Request["VariantId"]);
				}
				try
				{
					// A missing Count converts to 0. A value that fails to parse leaves c at -1,
					// which is passed on unchanged.
					c = Convert.ToDouble(context.Request["Count"]);
				}
				catch { }
				v = context.Request["Variant"];
				CatalogBasket b = StormCMSSystem.GetBasket(modulekey);
				if (string.IsNullOrEmpty(context.Request["Reservation"]))
				{
					b.AddProduct(productId, c, priceId, variantId, v);
				}
				else
				{
					// Reservation is a semicolon-separated list, and each item keeps only the part
					// after its last underscore, which must parse as an integer. Example:
					// 'a_3_12;a_3_13' gives [12, 13].
					string[] sp = context.Request["Reservation"].Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
					int[] parts = new int[sp.Length];
					for (int i = 0; i < parts.Length; i++)
					{
						var item = sp[i];
						if (item.Contains("_")) item = item.Substring(item.LastIndexOf("_") + 1);
						parts[i] = int.Parse(item);
					}
					// The count is truncated to int here. Standing and Inplace are true only for
					// the exact value '1'.
					b.AddReservation(productId, priceId, v, (int)c, parts, context.Request["Standing"] == "1", context.Request["Inplace"] == "1");
				}
				// From here on, Count and Price describe the whole basket, not just the added
				// item.
				c = b.Count;
				if (!string.IsNullOrEmpty(context.Request["PriceFormat"]))
				{
					v = b.PriceWithTax.ToString(context.Request["PriceFormat"]);
				}
				else
				{
					// The default format groups the integer digits in threes separated by spaces
					// and shows one decimal digit.
					v = b.PriceWithTax.ToString("### ### ### ##0.0");
				}
				b.UpdateBasket();
			}
			catch (Exception ex)
			{
                // Failures are caught here, so the dispatcher never sees them. The message and
                // stack trace go to the session log and to Msg, Price is emptied and Count is set
                // to -1.
                m = string.Format("Chyba AJAX (přidání do košíku) :{0} <br /> {1}",ex.Message,ex.StackTrace);
				StormCMSSystem.LogToSession(m);
				v = "";
				c = -1;
			}

			context.Response.Clear();
			context.Response.ContentType = "text/plain";
			context.Response.Write("{\"Count\" : " + c.ToString() + ",\"Price\" : \"" + v + "\",\"Msg\" : \"" + m + "\"}");
			context.Response.End();
		}

		private static void getObject(HttpContext context)
		{
			// Without editor rights for the object type, a plain message is written and the method
			// returns without ending the response.
			if (!StormCMSSystem.HasEditorRights(null, context.Request["ObjectName"], ""))
			{
				context.Response.Write("Nedostatečná oprávnění");
				return;
			}
			ISelect sel = StormSystem.Binder[context.Request["ObjectName"]];

			string filter = "";
			object[] filterArgs = new object[0];
			string sort = "";
			int count = -1;
			string format = "";

			// ObjectId takes precedence over DataFilter; the id is passed as a parameter of a
			// filter on the definition's key name.
			if (context.Request["ObjectId"] != null)
			{
				filter = sel.Definition.KeyName + "={0}";
				filterArgs = new object[] { context.Request["ObjectId"] };
			}
			else if (context.Request["DataFilter"] != null)
			{
				filter = context.Request["DataFilter"];
			}

			if (context.Request["DataSort"] != null)
			{
				sort = context.Request["DataSort"];
			}

			if (context.Request["DataCount"] != null)
			{
				count = Convert.ToInt32(context.Request["DataCount"]);
			}

			if (context.Request["DataFormat"] != null)
			{
				format = context.Request["DataFormat"];
			}

			// A filter that contains ';' is not applied, and the select keeps all rows.
			if (filter != "" && !filter.Contains(";")) sel = sel.Where(filter, filterArgs);

			// A DataCount of zero or below means no limit.
			if (count > 0) sel = sel.Top(count);

			if (sort != "") sel = sel.Order(sort);

			context.Response.Clear();
			context.Response.ContentType = "text/plain";
			// The reply is assembled by hand with single-quoted keys: the object count, then one
			// item per object.
			context.Response.Write("{" + Environment.NewLine + "  'count' : " + sel.Objects.Count + "," + Environment.NewLine + "  'items' : [" + Environment.NewLine);

			bool first = true;

			foreach (DynamicObjects.DObject ob in sel.Objects)
			{
				if (first)
				{
					context.Response.Write("    {" + Environment.NewLine);
					first = false;
				}
				else
				{
					context.Response.Write("    ,{" + Environment.NewLine);
				}

				// Every field is written as a JavaScript-encoded string, whatever its data type,
				// followed by a comma; the ToString entry then closes the item.
				foreach (DFieldDefinition d in ob.Definition.Fields.Values)
				{
					FieldType t = d.DataType;

					context.Response.Write("    '" + d.Name + "' : '" + HttpUtility.JavaScriptStringEncode(ob[d.Name].AsStringN) + "'," + Environment.NewLine);
				}

				if (format == "")
				{
					context.Response.Write("    'ToString' : '' }" + Environment.NewLine);
				}
				else
				{
					// With DataFormat, ToString holds ob.ToString(format), with single quotes
					// turned into double quotes so they cannot end the single-quoted value.
					context.Response.Write("    'ToString' : '" + ob.ToString(format).Replace("'", "\"") + "' }" + Environment.NewLine);
				}
			}
			context.Response.Write("    ] }");
			context.Response.End();
		}

		private static void ajaxUpload(HttpContext context)
		{
		}
	}
}
