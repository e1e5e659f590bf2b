/*
 * Handles file uploads and keeps each uploaded file as a FilesStatus in a session dictionary. The
 * dictionary is stored under 'blueImp_' plus the request's upload key, and its entries are keyed
 * by virtual path. BlueImpUploader picks an action by HTTP method. POST and PUT write files to the
 * temp directory and record them; GET and HEAD list the entries as JSON or stream one named file;
 * DELETE removes a temp file and its entry. FilesStatus.MoveFile moves a temp file into storage
 * through StormCMSSystem.UploadTemp. After the move, the status reports the stored virtual path
 * and DeleteFile no longer touches the disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Web.Routing;
using System.Web.Script.Serialization;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace StormCMS
{
	/// <summary>
	/// Uploadovaný soubor
	/// </summary>
	[Serializable]
	public class FilesStatus
	{
		/// <summary>
		/// Prefix for the handler URLs built in the constructor, which makes them root-relative.
		/// </summary>
		public const string HandlerPath = "/";

		/// <summary>
		/// While isTempFile is true, virtualPath is a bare file name under the temp directory; once
		/// it is false, virtualPath is a site virtual path.
		/// </summary>
		private bool isTempFile = true;
		private string virtualPath = "";
		private string uploadKey = "";
		private int primaryKey = -1;

		public int PrimaryKey
		{
			get { return primaryKey; }
		}

		public bool IsTempFile
		{
			get { return isTempFile; }
		}

		public string VirtualPath
		{
			get { return virtualPath; }
		}

		public FilesStatus(bool temp, string virtPath,string key, long fileSize, int primaryKey)
		{
			this.isTempFile = temp;
			this.virtualPath = virtPath;
			this.uploadKey = key;
			this.primaryKey = primaryKey;
			this.name = Path.GetFileName(virtPath);
			// Every status reports type image/png and a finished progress, whatever the file
			// actually is.
			this.type = "image/png";
			this.size = (int)fileSize;
			this.progress = "1.0";
			
			// Temp files are served through the handler, with the upload key and file name in the
			// query string, while stored files link to their virtual path directly. Deletion
			// always goes through the handler.
			if (this.isTempFile)
			{
				this.url = string.Format("{0}CMSSystem.html?cm_action=blueimpupload&key={1}&f={2}", FilesStatus.HandlerPath, key, this.virtualPath);
				this.thumbnail_url = string.Format("{0}CMSSystem.html?cm_action=blueimpupload&a=preview&key={1}&f={2}", FilesStatus.HandlerPath, key, this.virtualPath); 
			}
			else
			{
				this.url = this.virtualPath;
				this.thumbnail_url = this.virtualPath;
			}
			this.delete_url = string.Format("{0}CMSSystem.html?cm_action=blueimpupload&key={1}&f={2}", FilesStatus.HandlerPath, key, this.virtualPath);
			this.delete_type = "DELETE";
		}

		/// <summary>
		/// Presune upload dokument do store.
		/// </summary>
		/// <returns>Vraci virtualni cestu k uploadu</returns>
		public string MoveFile(string filePrefix)
		{
			// A second call after a move simply returns the stored path.
			if (!isTempFile)
				return this.virtualPath;

			string path = Path.Combine(StormCMSSystem.GetTempDir(), this.virtualPath);
			string ext = Path.GetExtension(path).ToLower();
			// Image extensions pass false as UploadTemp's third argument and all other files pass
			// true. The extension is lower-cased first, so '.JPG' counts as an image.
			if (ext == ".jpg" || ext == ".png" || ext == ".gif" || ext==".bmp" || ext==".jpeg")
			{
				path = StormCMSSystem.UploadTemp(path, filePrefix,false);
			}
			else
			{
				path = StormCMSSystem.UploadTemp(path, filePrefix, true);
			}

			// From here on, GetFilePath maps this path through the server instead of joining it to
			// the temp directory.
			this.virtualPath = path;
			isTempFile = false;
			return path;
		}

		public bool FileDeleted { get { return fileDeleted; } }

		private bool fileDeleted = false;
		public bool DeleteFile()
		{
			// Stored files are never removed from disk. The flag is set, and the false result
			// tells DeleteFile(HttpContext) to keep the session entry.
			if (!isTempFile)
			{
				fileDeleted = true;
				return false;
			}
			string path = GetFilePath();
			if (File.Exists(path))
			{
				File.Delete(path);
			}
			// Returns true even when the temp file was already gone, so its entry is still
			// removed.
			return true;
		}

		public string GetFilePath()
		{
			if (isTempFile)
			{
				return Path.Combine(StormCMSSystem.GetTempDir(), this.virtualPath);
			}
			else
			{
				return UrlHelper.CurrentPage.Server.MapPath(this.virtualPath);
			}
		}

		/// <summary>
		/// Nazev souboru
		/// </summary>
		public string name { get; set; }
		/// <summary>
		/// Datovy typ souboru
		/// </summary>
		public string type { get; set; }
		/// <summary>
		/// Velikost souboru v bajtech
		/// </summary>
		public int size { get; set; }
		/// <summary>
		/// Prubeh nahravani
		/// </summary>
		public string progress { get; set; }
		/// <summary>
		/// Adresa pro stazeni souboru
		/// </summary>
		public string url { get; set; }
		/// <summary>
		/// Adresa pro nahled souboru
		/// </summary>
		public string thumbnail_url { get; set; }
		/// <summary>
		/// Adresa pro smazani souboru
		/// </summary>
		public string delete_url { get; set; }
		/// <summary>
		/// Typ operace pro smazani souboru
		/// </summary>
		public string delete_type { get; set; }
		/// <summary>
		/// Chybova hlaska
		/// </summary>
		public string error { get; set; }
	}

	public class BlueImpUploader : IHttpHandler
	{

		/// <summary>
		/// The same temp directory that FilesStatus uses for files that have not been moved yet.
		/// </summary>
		public static string aStorageRoot { get { return StormCMSSystem.GetTempDir(); } }

		private readonly JavaScriptSerializer js = new JavaScriptSerializer();

		/// <summary>
		/// Each request gets a new handler instance, so the serializer field is never shared
		/// between requests.
		/// </summary>
		public bool IsReusable { get { return false; } }

		public void ProcessRequest(HttpContext context)
		{
			context.Response.AddHeader("Pragma", "no-cache");
			context.Response.AddHeader("Cache-Control", "private, no-cache");

			HandleMethod(context);

			
		}

		// Handle request based on method
		private void HandleMethod(HttpContext context)
		{
			switch (context.Request.HttpMethod)
			{
				// GET and HEAD take the same path: with an 'f' parameter one file is sent,
				// otherwise the list is returned.
				case "HEAD":
				case "GET":
					if (GivenFilename(context))
						DeliverFile(context);
					else
						ListCurrentFiles(context);
					break;

				case "POST":
				case "PUT":
					UploadFile(context);
					break;

				case "DELETE":
					DeleteFile(context);
					break;

				case "OPTIONS":
					ReturnOptions(context);
					break;

				// Any other method gets status 405 with its headers cleared.
				default:
					context.Response.ClearHeaders();
					context.Response.StatusCode = 405;
					break;
			}
		}

		private static void ReturnOptions(HttpContext context)
		{
			context.Response.AddHeader("Allow", "DELETE,GET,HEAD,POST,PUT,OPTIONS");
			context.Response.StatusCode = 200;
		}

		private string getUploadKey(HttpContext context)
		{
			string uploadKey = "";
			// A missing key leaves the empty string, so all uploads without a key share one
			// session list.
			if (!string.IsNullOrEmpty(context.Request["key"])) uploadKey = context.Request["key"];
			return uploadKey;
		}

		private Dictionary<string, FilesStatus> getSessionStatuses(HttpContext context)
		{
			return BlueImpUploader.GetFiles(getUploadKey(context), context);
		}

		/// <summary>
		/// Vraci pole odeslanych souboru pro dany upload key
		/// </summary>
		/// <param name="key">Unikatni klic pro soubory</param>
		/// <param name="context">Kontext pozadavku</param>
		/// <returns>Pole souboru</returns>
		public static Dictionary<string,FilesStatus> GetFiles(string key,HttpContext context)
		{
			Dictionary<string,FilesStatus> statuses = null;
			string sessionKey = string.Format("blueImp_{0}", key);
			// A dictionary created on first use is stored right away, so later additions and
			// removals change the same session object. FilesStatus is Serializable, which lets it
			// sit in a serialized session store.
			statuses = (Dictionary<string, FilesStatus>)context.Session[sessionKey];
			if (statuses == null)
			{
				statuses = new Dictionary<string, FilesStatus>();
				context.Session[sessionKey] = statuses;
			}
			return statuses;
		}

		/// <summary>
		/// Smaze vsechny soubory pro dany upload key z ulozeni.
		/// </summary>
		/// <param name="key">Klic soucasne odeslanych souboru</param>
		/// <param name="context">Kontext</param>
		public static void DeleteFiles(string key, HttpContext context)
		{
			Dictionary<string, FilesStatus> statuses = null;
			string sessionKey = string.Format("blueImp_{0}", key);
			statuses = (Dictionary<string, FilesStatus>)context.Session[sessionKey];
			if (statuses != null)
			{
				// Temp files are deleted from disk and the whole list is cleared, including moved
				// files whose stored copy stays in place.
				foreach (FilesStatus f in statuses.Values)
				{
					f.DeleteFile();
				}
				statuses.Clear();
			}
		}

		private void DeleteFile(HttpContext context)
		{
			Dictionary<string, FilesStatus> statuses = getSessionStatuses(context);
			FilesStatus fs;
			// 'f' is the entry key, and a name not in the list is ignored. The entry is removed
			// only when DeleteFile returns true, which happens for temp files only.
			statuses.TryGetValue(context.Request["f"], out fs);
			if (fs != null)
			{
				if (fs.DeleteFile())
				{
					statuses.Remove(context.Request["f"]);
				}
			}
		}

		// Upload partial file
		private void UploadPartialFile(string fileName, HttpContext context, List<FilesStatus> statuses)
		{
			// A chunked request carries exactly one part, and it is appended to the temp file of
			// the same name, so chunks must arrive in order.
			if (context.Request.Files.Count != 1)
				throw new HttpRequestValidationException("Attempt to upload chunked file containing more than one fragment per request");
			Stream inputStream = context.Request.Files[0].InputStream;
			// The size recorded here is the length of this chunk only.
			FilesStatus fs = new FilesStatus(true, Path.GetFileName(fileName), getUploadKey(context), inputStream.Length,-1);
			
			using (var fileStream = new FileStream(fs.GetFilePath(), FileMode.Append, FileAccess.Write))
			{
				var buffer = new byte[1024];

				var l = inputStream.Read(buffer, 0, 1024);
				while (l > 0)
				{
					fileStream.Write(buffer, 0, l);
					l = inputStream.Read(buffer, 0, 1024);
				}
				fileStream.Flush();
				fileStream.Close();
			}
			// Each chunk creates a new status, and UploadFile then replaces the session entry of
			// the same name with it.
			statuses.Add(fs);

		}

		// Upload entire file
		private void UploadWholeFile(HttpContext context, List<FilesStatus> statuses)
		{
			for (int i = 0; i < context.Request.Files.Count; i++)
			{
				var file = context.Request.Files[i];
				// Every posted file is saved under its bare name in the temp directory.
				FilesStatus fs = new FilesStatus(true, Path.GetFileName(file.FileName), getUploadKey(context), file.ContentLength, -1);
				file.SaveAs(fs.GetFilePath());
				statuses.Add(fs);
			}
		}

		/// <summary>
		/// Uses the same Accept rule as SendJSON in AjaxHandler: application/json only when the
		/// client asks for it, and text/plain otherwise.
		/// </summary>
		private void WriteJsonIframeSafe(HttpContext context, FilesStatus[] statuses)
		{
			context.Response.AddHeader("Vary", "Accept");
            try
            {
                if (context.Request["HTTP_ACCEPT"].Contains("application/json"))
                    context.Response.ContentType = "application/json";
                else
                    context.Response.ContentType = "text/plain";
            }
            catch
            {
                context.Response.ContentType = "text/plain";
            }
			context.Response.Write(js.Serialize(statuses));
		}

		private void UploadFile(HttpContext context)
		{
			List<FilesStatus> statuses = new List<FilesStatus>();

			var headers = context.Request.Headers;

			// oneonly=1 first deletes the session's files and clears its list, so only this
			// request's files remain.
			if (context.Request["oneonly"] == "1")
			{
				DeleteFiles(getUploadKey(context), context);
			}
			// An X-File-Name header marks a chunked upload; without it, files arrive as form
			// parts.
			if (string.IsNullOrEmpty(headers["X-File-Name"]))
				UploadWholeFile(context, statuses);
			else
				UploadPartialFile(headers["X-File-Name"], context, statuses);
			Dictionary<string, FilesStatus> sessionStatuses = getSessionStatuses(context);
			foreach (FilesStatus s in statuses)
			{
				// Entries are keyed by VirtualPath, which is still the bare file name at this
				// point, so uploading the same name again replaces the earlier status.
				if (sessionStatuses.ContainsKey(s.VirtualPath))
				{
					sessionStatuses[s.VirtualPath] = s;
				}
				else
				{
					sessionStatuses.Add(s.VirtualPath, s);
				}
			}

			// Only this request's statuses are returned, not the whole session list.
			WriteJsonIframeSafe(context, statuses.ToArray());
		}

		private static bool GivenFilename(HttpContext context)
		{
			return !string.IsNullOrEmpty(context.Request["f"]);
		}

		private void DeliverFile(HttpContext context)
		{
			string path = context.Request["f"];
			Dictionary<string, FilesStatus> statuses = getSessionStatuses(context);
			FilesStatus fs;
			statuses.TryGetValue(path, out fs);
			// An 'f' that is not in the session gives an empty 200 reply, while a listed file
			// missing from disk gives a 404.
			if (fs != null)
			{
				string filePath = fs.GetFilePath();
				if (File.Exists(filePath))
				{
					// The file is sent as a download under the requested name.
					context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + path + "\"");
					context.Response.ContentType = "application/octet-stream";
					context.Response.ClearContent();
					context.Response.WriteFile(filePath);
				}
				else
				{
					context.Response.StatusCode = 404;
				}
			}
		}

		private void ListCurrentFiles(HttpContext context)
		{
			Dictionary<string, FilesStatus> statuses = getSessionStatuses(context);
			WriteJsonIframeSafe(context, statuses.Values.ToArray());
		}
	}
}
