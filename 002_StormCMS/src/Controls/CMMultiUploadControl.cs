/*
 * Uploads several files and stores each one as a record of the configured object type, in one of
 * two modes. In StormCMS mode an Anthem file input posts files through a hidden button's callback;
 * each file is stored at once, its path is kept in ViewState and it is shown as an item, and Save
 * later creates one record per stored path. In BlueImp mode the file list comes from
 * BlueImpUploader under uploadKey; Save deletes records whose files were removed, moves temporary
 * files to their final place, creates records for them and then clears the uploader's list. New
 * records get the module key and, for the gallery object, rising sort indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;
using DynamicObjects;
using System.IO;

namespace StormCMS.Controls
{
    /// <summary>How CMMultiUploadControl uploads: by Anthem callback (StormCMS) or through the BlueImp uploader.</summary>
    public enum MultiUploadProvider { StormCMS, BlueImp }

    public class CMMultiUploadControl: ModuleControl
    {
        private string objectName = "";
        private string filePropertyName = "";
        private string defaultValues = "";
        /// <summary>
        /// Key under which BlueImpUploader keeps this control's file list.
        /// </summary>
        private string uploadKey = "upload";
        private string scriptTemplateFile = "";
        /// <summary>
        /// Passed to UploadImage, UploadFile and MoveFile.
        /// </summary>
        private string filePrefix = "";

        private MultiUploadProvider provider;

        /// <summary>
        /// Number of files uploaded by callback and not yet saved, kept in ViewState so it lasts
        /// across postbacks; it pairs with the entries fileName[0] to fileName[filesCount-1], and
        /// is 0 when unset.
        /// </summary>
        private int filesCount
        {
            get
            {
                if (this.ViewState["filesCount"] != null)
                    return (int)this.ViewState["filesCount"];

                return 0;
            }
            set
            {
                this.ViewState["filesCount"] = value;
            }
        }

        public string UploadKey { get { return uploadKey; } set { uploadKey = value; } }

        public MultiUploadProvider Provider
        {
            get { return provider; } 
            set { provider = value; }
        }

        public string FilePrefix { get { return filePrefix; } set { filePrefix = value; } }
        public string ScriptTemplateFile { get { return scriptTemplateFile; } set { scriptTemplateFile = value; } }
        public string ObjectName { get { return objectName; } set { objectName = value; } }
        public string FilePropertyName { get { return filePropertyName; } set { filePropertyName = value; } }
        public string DefaultValues { get { return defaultValues; } set { defaultValues = value; } }

        /// <summary>
        /// Item container, set only in StormCMS mode; createItem does nothing while it is null.
        /// </summary>
        private Control items;
        private Anthem.FileUpload upload;
        private Anthem.Panel panel;
        private Anthem.Button button;

        public CMMultiUploadControl() : base()
        {
            // {class} receives "callback" for items added during an upload callback, and an empty
            // string otherwise.
            defaultItemTemplate = "<div class=\"multi-upload-item {class}\"><img src=\"{fileUrl}\" alt=\"{fileName}\" /></div>";
        }

        protected override string getDefaultTemplate(DObject obj)
        {
                return
                "<div class=\"multi-upload\">\n" +
                "\t{uploadEdit}" +
                "\t<div class=\"multi-upload-items\">\n" +
                "\t\t{Items}\n"+
                "\t</div>\n"+
                "</div>";
        }


        /// <summary>
        /// Adds one item control showing the file path and its bare file name; the template gets no
        /// data object.
        /// </summary>
        private void createItem(String filename, bool callback)
        {
            if (items != null)
            {
                String callbackclass = "";
                if (callback)
                    callbackclass = "callback";

                
                String id = "";
                Control c = createTemplateControl(getItemTemplate(), null, ref id, new String[] { "fileUrl", "fileName", "class" }, 
                                                                                  new Object[] { filename, Path.GetFileName(filename), callbackclass });
                if (c != null)
                    items.Controls.Add(c);
            }
        }

        protected override void createControl()
        {
            // The unique id keeps the upload placeholder's name distinct when several of these
            // controls are on one page.
            String uniqueId = getUniqueControlId();


            String id = "uploadItems";
            Control control;




            // The module-key field name takes the first five characters of the object name as its
            // prefix, e.g. "WM03_Gallery" gives "WM03_ModuleKey = {0}".
            ISelect sel = Binder[ObjectName].Where( String.Format("{0}ModuleKey = {{0}}", objectName.Substring(0,5) ), moduleKey);


            sel = getSelect(sel, "");

            
            switch (provider)
            {
                case MultiUploadProvider.StormCMS:
                    // An Anthem panel, so its contents can be re-rendered after the callback;
                    // button_Click sets UpdateAfterCallBack on it.
                    panel = new Anthem.Panel();
                    this.Controls.Add(panel);

                    control = createMainTemplateControl(null, ref id,
                                                                    new string[] { "uploadEdit" },
                                                                    new object[] { "<asp:PlaceHolder id=\"uploadEdit" + uniqueId + "\" runat=\"server\" />" });
                    panel.Controls.Add(control);


                    Control phUpload = StormCMSSystem.FindControlFullRecursive(control, "uploadEdit" + uniqueId);
                    if (phUpload != null)
                    {
                        upload = new Anthem.FileUpload();
                        upload.Attributes.Add("multiple", "multiple");
                        phUpload.Controls.Add(upload);

                        //Button to help AJAX upload
                        button = new Anthem.Button();
                        panel.Controls.Add(button);
                        button.Visible = false;
                        button.Click += new EventHandler(button_Click);
                        // Choosing files fires the callback of the hidden button, whose Click
                        // handler reads the posted files; "return false;" stops the browser's
                        // default handling.
                        upload.Attributes["onchange"] = Anthem.Manager.GetCallbackEventReference((Anthem.ICallBackControl)button, true, String.Empty) + "return false;";
                    }


                    items = StormCMSSystem.FindControlFullRecursive(control, id);

                    // Existing records are listed only when a module key is set.
                    if (!String.IsNullOrEmpty(moduleKey))
                    {
                        foreach (DObject obj in sel.Objects)
                        {
                            string path = String.Empty;

                            // Only wm03_gallery has a known file field, Image; any other object
                            // name yields an empty path and no item.
                            switch (objectName.ToLower())
                            {
                                case "wm03_gallery": path = obj["Image"].AsStringN; break;

                            }

                            if (!String.IsNullOrEmpty(path)) 
                                createItem(path, false);
                        }
                    }

                    break;
                case MultiUploadProvider.BlueImp:

                    // Existing records are merged into the uploader's list under their file path,
                    // with their primary key, unless that path is already listed; Save uses the
                    // key to delete records whose files were removed.
                    var files = BlueImpUploader.GetFiles(uploadKey, this.Context);

                    foreach (DObject obj in sel.Objects)
                    {
                        string path = String.Empty;

                        switch (objectName.ToLower())
                        {
                            case "wm03_gallery": path = CMSHelper.GetUploadedFilePath(  obj["Image"].AsStringN ); break;

                        }

                        if (!String.IsNullOrEmpty(path) && !files.ContainsKey(path))
                            files.Add(path, new FilesStatus(false, path, uploadKey, 0, (Int32)obj.PrimaryKey ));
                    }

                    // This mode never sets items, so createItem and OnLoad draw nothing here.
                    control = createMainTemplateControl(null, ref id,
                                                new string[] { "uploadEdit" },
                                                new object[] { "<asp:PlaceHolder id=\"uploadEdit" + uniqueId + "\" runat=\"server\" />" });
                    this.Controls.Add(control);

                    break;


            }
        }


        /// <summary>
        /// Rebuilds the items for files uploaded in earlier callbacks from ViewState, since
        /// dynamically added controls are not kept across postbacks.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (items != null)
            {
                for (int i = 0; i < filesCount; i++)
                {
                    String fileName = (String)this.ViewState[String.Format("fileName[{0}]", i)];
                    createItem(fileName, false);
                }
            }
        }

        /// <summary>
        /// Handles only the files posted by this control's own input, stores each one, records its
        /// path in ViewState and shows it with the callback class; the panel is marked for update
        /// so the new items reach the browser.
        /// </summary>
        void button_Click(object sender, EventArgs e)
        {
            panel.UpdateAfterCallBack = true;
            
            String file = ""; 

            for (int i = 0; i < Request.Files.Count; i++)
            {
                // Skips files posted by other inputs on the page.
                if (Request.Files.GetKey(i) != upload.UniqueID)
                    continue;

                HttpPostedFile postedFile = Request.Files[i];
                String ext = Path.GetExtension(postedFile.FileName).ToLower();

                // The extension is lowercased before the check, so "Photo.JPG" gives ".jpg" and
                // goes through UploadImage.
                if (ext == ".jpg" || ext == ".png" || ext == ".gif" || ext == ".bmp" || ext == ".jpeg")
                    file = StormCMSSystem.UploadImage(postedFile, filePrefix, 0, 0);
                else
                    file = StormCMSSystem.UploadFile(postedFile, filePrefix);

                // The slot is written before the count grows: the first file goes to fileName[0]
                // and the count becomes 1.
                this.ViewState[String.Format("fileName[{0}]", this.filesCount)] = file;
                this.filesCount++;
                createItem(file, true);
            }
        }
    
        public override bool Save(ref string message)
        {
            try
            {
                // -1 means the highest existing gallery index has not yet been read.
                int index = -1;

                int count = filesCount;

                var files = new Dictionary<string, FilesStatus>();


                switch (provider)
                {
                    case MultiUploadProvider.StormCMS:

                        for (int i = 0; i < count; i++)
                        {
                            var path = (string)ViewState[String.Format("fileName[{0}]", i)];

                            // Only the part before '#' is mapped to disk to read the file length,
                            // e.g. "/files/a.jpg#x" maps "/files/a.jpg". A path stored twice makes
                            // Add throw, which the outer catch turns into false.
                            var fileinfo = new FileInfo(Server.MapPath(path.Split('#')[0]));
                    
                            files.Add(path, new FilesStatus(false, path, uploadKey, fileinfo.Length, -1));
                        }

                        break;

                    case MultiUploadProvider.BlueImp:
                        files = BlueImpUploader.GetFiles(uploadKey, Context);
                        break;
                }

                
                DObject obj = null;

                foreach (FilesStatus file in files.Values)
                {
                    var filePath = "";
                    
                    switch (provider)
                    {
                        case MultiUploadProvider.StormCMS:
                            filePath = file.VirtualPath;
                            break;

                        case MultiUploadProvider.BlueImp:
                            
                            // BlueImp entries: a non-temporary entry marked deleted deletes its
                            // record by primary key; other non-temporary entries already have
                            // records and are skipped; temporary files are moved to their final
                            // place, and the returned path is stored.
                            if (!file.IsTempFile && file.FileDeleted)
                            {
                                obj = Binder.GetObject(objectName, file.PrimaryKey);

                                if (obj == null)
                                    continue;

                                obj.Delete();
                                continue;
                            }

                            if (!file.IsTempFile)
                                continue;

                            filePath = file.MoveFile(filePrefix);
                            break;
                    }

                    // A new record is created for each file that reaches this point.
                    obj = Binder.NewObject(objectName);

                    if (!String.IsNullOrEmpty(moduleKey))
                    {
                        // The module key goes into the prefixed ModuleKey property when the object
                        // has one.
                        DProperty p = obj.PropertyByName(obj.Prefix + "ModuleKey", true, false);
                        if (p != null)
                            p.Value = moduleKey;
                    }

                    switch (objectName.ToLower())
                    {
                        case "wm03_gallery":
                            obj["Title"].Value = Path.GetFileName(filePath);

                            // The first new gallery record gets the highest WM03_Index for this
                            // module plus 10, or 10 when there is none; each later one adds 10,
                            // e.g. a highest index of 30 gives 40, 50, 60.
                            if (index == -1)
                            {
                                System.Data.DataTable dt = Binder.GetRawSql("SELECT MAX(WM03_Index) FROM WM03_Gallery WHERE WM03_ModuleKey={0}", new Object[] { moduleKey });
                                if (dt.Rows.Count > 0 && !Convert.IsDBNull(dt.Rows[0][0]))
                                    index = (int)dt.Rows[0][0] + 10;
                                else
                                    index = 10;
                            }
                            else
                                index += 10;

                            obj["Index"].Value = index;

                            break;
                    }
                    

                    if (!string.IsNullOrEmpty(defaultValues))
                    {
                        // defaultValues has the form "Name=Value;Name=Value" and each entry is
                        // split at its first '=', so "A=b=c" sets A to "b=c"; an entry without '='
                        // makes Substring throw, ending Save with false.
                        foreach (string defVal in defaultValues.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                        {
                            int index2 = defVal.IndexOf("=");
                            obj[defVal.Substring(0, index2)].Value = defVal.Substring(index2 + 1);
                        }
                    }


                    // The file property is looked up by its plain name, then with the object
                    // prefix; if neither exists the path is not stored.
                    DProperty att = obj.PropertyByName(filePropertyName, true, false);
                    if (att == null)
                        att = obj.PropertyByName(obj.Prefix + filePropertyName, true, false);

                    if (att != null)
                        att.Value = filePath;

                    obj.Save();
                }

                // The pending list is cleared only after every file was handled; an exception
                // skips this, so pending files remain, while records saved before it stay.
                switch (provider)
                {
                    case MultiUploadProvider.StormCMS:
                        for (int i = 0; i < count; i++)
                            ViewState.Remove(String.Format("fileName[{0}]", i));
                        filesCount = 0;
                        break;
                    case MultiUploadProvider.BlueImp:
                        BlueImpUploader.DeleteFiles(uploadKey, Context);
                        break;
                }

                return true;
            }
            catch (Exception e)
            {
                // Any failure, including a failed record save, is reported through message.
                message = e.Message;
                return false;
            }

        }
    }
}
