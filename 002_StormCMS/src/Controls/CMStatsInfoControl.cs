/*
 * Records one WM14_Stats row per session and module key and shows visit counts from that table.
 * The first request of a session creates the row, optionally with URL, client address, referrer
 * and a dump of request data, and keeps its key in the session. Later non-postback requests raise
 * Hits and LastDate on the same row. Counts are then queried only for placeholders the template
 * contains, and they go into the template with any StatsInterval values.
 */
namespace StormCMS.Controls {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using DynamicObjects;
	using StormCMS;
	using System.Data.SqlClient;
	using System.Data;
	using System.Reflection;

	/// <summary>
	/// Inner markup children of the control are parsed into the Intervals list.
	/// </summary>
	[ParseChildren(true, "Intervals")]
	public class CMStatsInfoControl : ModuleControl {

		/// <summary>
		/// In seconds; ActiveVisits counts rows whose LastDate is newer than now minus this, so 120
		/// means the last two minutes.
		/// </summary>
		int timeout = 120;
		private bool hidden;
		DObject statsObject = null;
		List<StatsInterval> intervals = new List<StatsInterval>();
		bool saveExtededInfo = false;
		int addVisits = 0;

		/// <summary>
		/// Ulož rozšèené parametry kliknutí
		/// </summary>
		public bool SaveExtededInfo {
			get { return saveExtededInfo; }
			set { saveExtededInfo = value; }
		}
		/// <summary>
		/// Skrýt poèet pøístupù od určitého data
		/// </summary>
		public bool Hidden {
			get { return hidden; }
			set { hidden = value; }
		}
		/// <summary>
		/// Pøidat fixní poèet pøístupù
		/// </summary>
		public int AddVisits {
			get { return addVisits; }
			set { addVisits = value; }
		}
		/// <summary>
		/// Poèet sekund po kterých je poslední pøístup pøíliš starý
		/// </summary>
		public int Timeout {
			get { return timeout; }
			set { timeout = value; }
		}

		/// <summary>
		/// Pøídavné intevaly pøístupu
		/// </summary>
		[PersistenceMode(PersistenceMode.InnerProperty)]
		public List<StatsInterval> Intervals {
			get { return intervals; }
		}


		/// <summary>
		/// Any failure, including no rows, yields 0, so a broken query shows as
		/// zero rather than an error.
		/// </summary>
		private int getSqlCount(string sql, List<SelectParam> pars) {
			try {
				return Convert.ToInt32(Binder.GetRawSql(sql, pars).Rows[0][0]);
			} catch {
				return 0;
			}
		}

		protected override string getDefaultTemplate(DObject obj) {
			return "<div runat=\"server\">{Visits}</div>";
		}

		protected override void createControl() {
			// The session key includes the module key, so controls with different keys keep
			// separate rows for one visitor.
			if (Session["STATS_" + moduleKey] != null) {
				statsObject = Binder.GetObject("WM14_Stats", Session["STATS_" + moduleKey]);
				// Postbacks are not counted as new hits.
				if (!Page.IsPostBack) {
					statsObject["Hits"].Value = statsObject["Hits"].AsInt32N + 1;
					statsObject["LastDate"].Value = DateTime.Now;
					if (saveExtededInfo) {
						statsObject["LastUrl"].Value = EvnoTia.StringUtils.MaxLength(Request.Url.ToString(), 255);
					}
					statsObject.Save();
				}
			} else {
				statsObject = Binder.NewObject("WM14_Stats");
				statsObject["Date"].Value = DateTime.Now;
				statsObject["LastDate"].Value = DateTime.Now;
				statsObject["ModuleKey"].Value = moduleKey;
				// Url gets a single space unless extended info overwrites it below.
				statsObject["Url"].Value = " ";
				if (saveExtededInfo) {
					statsObject["Url"].Value = EvnoTia.StringUtils.MaxLength(Request.Url.ToString(), 255);
					statsObject["Client"].Value = Request.UserHostAddress;
					if (Request.UrlReferrer != null) {
						statsObject["Referrer"].Value = EvnoTia.StringUtils.MaxLength(Request.UrlReferrer.ToString(), 255);
					} else {
						statsObject["Referrer"].Value = "";
					}
					string data = "UserAgent=" + Request.UserAgent + Environment.NewLine;
					data += "UserLanguages=";
					// UserLanguages can be null, and foreach over null throws; the catch leaves
					// the language list empty.
					try {
						foreach (string lang in Request.UserLanguages) {
							data += lang + ",";
						}
					} catch {
					}
					data += Environment.NewLine;
					data += "IsSecureConnection=" + Request.IsSecureConnection.ToString() + Environment.NewLine;
					data += "Headers=" + Request.Headers.ToString() + Environment.NewLine;
					data += "Params=" + Request.Params.ToString() + Environment.NewLine;
					// Writes every readable public instance property of Request.Browser as a
					// Browser.Name=value line; a property that throws is skipped.
					foreach (PropertyInfo pi in Request.Browser.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy)) {
						try {
							string v = "";
							if (pi.GetValue(Request.Browser, null) != null) {
								v = pi.GetValue(Request.Browser, null).ToString();
							}
							data += "Browser." + pi.Name + "=" + v + Environment.NewLine;
						} catch {
							// just next property
						}
					}
					statsObject["Data"].Value = data;
				}
				statsObject.Save();
				Session["STATS_" + moduleKey] = (int)statsObject.PrimaryKey;

			}

			string itemsId = "";
			int visits = 0;
			int uniqueVisits = 0;
			int activeVisits = 0;
			string tpl = getTemplate(null);
			// Each query runs only if its placeholder appears; "{Visits" does not match inside
			// "{UniqueVisits" because the brace comes first.
			if (tpl.Contains("{Visits")) {
				visits = getSqlCount("SELECT COUNT(WM14_id) FROM  WM14_Stats WHERE WM14_ModuleKey=@moduleKey", new List<SelectParam>(new SelectParam[] { new SelectParam("@moduleKey", moduleKey) }));
			}
			if (tpl.Contains("{UniqueVisits")) {
				uniqueVisits = getSqlCount("SELECT COUNT(DISTINCT WM14_Client) FROM  WM14_Stats WHERE WM14_ModuleKey=@moduleKey", new List<SelectParam>(new SelectParam[] { new SelectParam("@moduleKey", moduleKey) }));
			}
			if (tpl.Contains("{ActiveVisits")) {
				activeVisits = getSqlCount("SELECT COUNT(WM14_id) FROM  WM14_Stats WHERE WM14_ModuleKey=@moduleKey AND WM14_LastDate > @date", new List<SelectParam>(new SelectParam[] { new SelectParam("@moduleKey", moduleKey), new SelectParam("@date", DateTime.Now.AddSeconds(-timeout)) }));
			}
			List<string> keys = new List<string>();
			List<object> values = new List<object>();
			keys.Add("Visits");
			// AddVisits is added to Visits and UniqueVisits but not ActiveVisits; e.g. AddVisits
			// 500 and 20 rows give Visits 520.
			values.Add(addVisits + visits);
			keys.Add("UniqueVisits");
			values.Add(addVisits + uniqueVisits);
			keys.Add("ActiveVisits");
			values.Add(activeVisits);
			// Each interval's Name becomes an extra template key with its count.
			foreach (StatsInterval si in intervals) {
				keys.Add(si.Name);
				values.Add(si.GetCount(Binder, moduleKey));
			}
			Control main = createMainTemplateControl(statsObject, ref itemsId, keys.ToArray(), values.ToArray());
			Controls.Add(main);
		}
	}
}
