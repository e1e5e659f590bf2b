/*
 * Lists WM12_Files rows for moduleKey, giving each one a link, its extension and a display name. A
 * stored FileUrl may have the form "path#name": GetFileUrl keeps the path part and maps it to a
 * virtual path, and createControl also extracts the name after '#'. Editors get an add menu and
 * per-item edit links, and for visitors an empty list hides the parent.
 */
using System;
using System.Linq;
using DynamicObjects;
using System.Web.UI;
using System.Web;

namespace StormCMS.Controls
{
    public class CMFileControl : ModuleControl
    {
        public CMFileControl()
        {
            defaultItemTemplate = this.getDefaultResourceTemplate("FileItem.html");
        }

        protected override string getDefaultTemplate(DObject obj)
        {
            return getDefaultResourceTemplate("File.html");
        }

        /// <summary>
        /// Keeps only the text before the first '#' and maps it through GetVirtualPath; a value
        /// without '#' is mapped unchanged.
        /// </summary>
        public string GetFileUrl(string src)
        {
            if (src.Contains("#"))
            {
                src = src.Split("#".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0];
            }
            return StormCMSSystem.GetVirtualPath(src);
        }

        /// <summary>
        /// Returns the extension with its leading dot, lower-cased, for example ".pdf".
        /// </summary>
        public string GetFileExt(string src)
        {
            return System.IO.Path.GetExtension(src).ToLower();
        }

        protected override void createControl()
        {
            ISelect files = Binder["WM12_Files"].Where("WM12_ModuleKey='" + moduleKey + "'");
            files = getSelect(files, "WM12_Title");

            String itemCounterName = "fileItems";
            Control control = createMainTemplateControl(null, ref itemCounterName, new []{"Count"}, files.Objects.Count);
			this.Controls.Add(control);
			
			if (HasEditorRights("WM12_Files"))
			{
                createEditMenu(control, "Soubory", "Přidat soubor", getDetailHref("WM12_Files", "-1", "ModuleKey=" + this.moduleKey));
			}

			Control filesControl = StormCMSSystem.FindControlFullRecursive(control, itemCounterName);

            if (files.Objects.Count == 0 && !HasEditorRights("WM12_Files"))
            {
                HideParent();
            }

			if (filesControl != null)
			{
                itemCounterName = "";
                int index = 0;
				foreach (DObject item in files.Objects)
				{
                    index++;
                    
                    // The extension is taken from the whole stored value, so with a "#name" suffix
                    // it comes from the name part: "a.bin#Doc.PDF" yields "pdf" after the dot is
                    // removed.
                    string ext = System.IO.Path.GetExtension(item["FileUrl"].AsStringN).ToLower();
                    if (ext.StartsWith("."))
                    {
                        ext = ext.Substring(1);
                    }

                    //Compute filename separator
                    String fileUrlPath = item["FileUrl"].AsStringN;
                    String fileUrl = fileUrlPath;
                    String filename = "";
                    if (fileUrlPath.Contains("#"))
                    {
                        // Example: "files/a.pdf#Report.pdf" gives filename "Report.pdf" and
                        // fileUrl "files/a.pdf".
                        filename = fileUrlPath.Split("#".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[1];
                        fileUrl = fileUrlPath.Split("#".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0];
                    }
                    // Url and UrlWithoutFile both resolve the part before '#'; index counts
                    // rendered items from 1.
                    control = createTemplateControl(getTemplateContent(itemTemplate, defaultItemTemplate, itemTemplateFile), item, ref itemCounterName, new string[] {"Extension", "Url", "Filename", "UrlWithoutFile", "index"}, ext, GetFileUrl(item["FileUrl"].AsStringN), filename, StormCMSSystem.GetVirtualPath(fileUrl), index);
					filesControl.Controls.Add(control);
					
					if (HasEditorRights(item, "WM12_Files"))
					{
                        createItemEdit(control, "galleryItemEdit_" + item.PrimaryKey, getDetailHref("WM12_Files", item.PrimaryKey.ToString(), ""));
					}
				}
			}
		}
    }
}
