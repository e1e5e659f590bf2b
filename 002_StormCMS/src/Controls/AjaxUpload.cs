/*
 * Uploads a file through an Anthem file input without a full page postback, then previews the
 * result: an img tag for image extensions, a fixed text otherwise. Choosing a file runs the
 * callback of a hidden button, whose click handler saves the file through StormCMSSystem, stores
 * the returned name in view state and rebuilds the preview. Filename and isImage fall back to
 * values assigned from outside until an upload writes view state, after which view state wins.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.IO;
using Anthem;

namespace StormCMS.Controls
{
    public class AjaxUpload : WebControl
    {
        private Anthem.FileUpload upload;
        private Anthem.Panel panel;
        private Anthem.Button button;
        string filePrefix = "";
        string uploadText = "Upload complete ...";
        string onUploadComplete = "";
        bool showUploadedImage = true;

        public bool ShowUploadedImage
        {
            get { return showUploadedImage; }
            set { showUploadedImage = value; }
        }

        public string OnUploadComplete
        {
            get { return onUploadComplete; }
            set { onUploadComplete = value; }
        }

        System.Web.UI.WebControls.HiddenField hidden;
        /// <summary>
        /// After an upload this reads the flag from view state; before that it returns the flag
        /// derived from the externally assigned Filename.
        /// </summary>
        protected bool isImage
        {
            get
            {
                if (ViewState["isImage"] == null)
                    return prevIsImage;
                return (bool)ViewState["isImage"];
            }
            set
            {
                ViewState["isImage"] = value;
            }
        }

        private string prevFilename = String.Empty;
        public string Filename
        {
            get 
            {
                string filename = (string)ViewState["fileName"];
                if (filename == null)
                    return prevFilename;
                else
                    return filename;
            }
            // Takes effect only for a non-empty value while no uploaded name is in view state; it
            // stores the name and whether its lower-cased extension marks an image, so "Photo.JPG"
            // counts as one.
            set
            {
                if ((!String.IsNullOrEmpty(value)) && (ViewState["fileName"] == null))
                {
                    prevFilename = value;
                    string ext = Path.GetExtension(value).ToLower();
                    if ((ext == ".jpg") || (ext == ".png") || (ext == ".gif") || (ext == ".bmp") || (ext == ".jpeg"))
                    {
                        prevIsImage = true;
                        return;
                    }
                    else
                    {
                        prevIsImage = false;
                    }
                }
            }
        }

        public string FilePrefix
        {
            get { return filePrefix; }
            set { filePrefix = value; }
        }

        public string UploadText
        {
            get { return uploadText; }
            set { uploadText = value; }
        }

        Anthem.Panel imagePanel;

        public AjaxUpload()
            : base("div")
        {
        }

        bool prevIsImage = false;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            panel = new Anthem.Panel();
            panel.ID = "ajaxUploadPanel_" + this.ID;
            this.Controls.Add(panel);
            upload = new Anthem.FileUpload();
            panel.Controls.Add(upload);
            button = new Anthem.Button();
            panel.Controls.Add(button);
                // The button stays hidden; the file input's onchange script starts its callback
                // instead of a user click.
                button.Visible = false;
            button.Click += new EventHandler(button_Click);
            // OnUploadComplete is read here during OnInit, so it reaches the button only if it was
            // set before this point.
            if (!String.IsNullOrEmpty(onUploadComplete))
            {
                button.PostCallBackFunction = onUploadComplete;
            }

            string callback = Anthem.Manager.GetCallbackEventReference((Anthem.ICallBackControl)button, true, String.Empty);
            upload.Attributes["onchange"] = callback + "return false;";

            imagePanel = new Anthem.Panel();
            panel.Controls.Add(imagePanel);

        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Dynamically added preview controls are not restored on postback, so they are rebuilt
            // whenever a name is known, from view state or the setter.
            if (!String.IsNullOrEmpty(Filename))
            {
                createValueControls();
            }
        }

        private void createValueControls()
        {
            // Clearing first stops a second call in the same request, from OnLoad and then the
            // click handler, from showing two previews.
            imagePanel.Controls.Clear();
            if (isImage)
            {
                imagePanel.Controls.Add(new LiteralControl(String.Format("<img src=\"{0}\" alt=\"{1}\" title=\"{1}\" />", HttpUtility.HtmlAttributeEncode(Filename), HttpUtility.HtmlAttributeEncode(Path.GetFileName(Filename)))));
            }
            else
            {
                imagePanel.Controls.Add(new LiteralControl(uploadText));
            }

        }

        public event EventHandler ServerUploadComplete;

        void button_Click(object sender, EventArgs e)
        {
            // Marks the panel for re-rendering in the callback response so the new preview reaches
            // the browser.
            panel.UpdateAfterCallBack = true;
            string fileName = "";
            if (upload != null && (upload.HasFile))
            {
                string ext = Path.GetExtension(upload.FileName).ToLower();

                if ((ext == ".jpg") || (ext == ".png") || (ext == ".gif") || (ext == ".bmp") || (ext == ".jpeg"))
                {
                    // Images go through UploadImage and other files through UploadFile; the
                    // returned stored name drives the preview.
                    fileName = StormCMSSystem.UploadImage(upload.PostedFile, filePrefix, 0, 0);
                    isImage = true;
                }
                else
                {
                    fileName = StormCMSSystem.UploadFile(upload.PostedFile, filePrefix);
                    isImage = false;
                }
                // Writing view state makes later reads of Filename and isImage ignore the values
                // assigned from outside.
                this.ViewState["fileName"] = fileName;
                createValueControls();
                
                if (!String.IsNullOrEmpty(onUploadComplete))
                {
                    System.Web.UI.ScriptManager.RegisterStartupScript(this.Page, this.Page.GetType(), this.ID + "_callbackComplete", onUploadComplete, true);
                }

                if (ServerUploadComplete != null)
                {
                    ServerUploadComplete(this, new EventArgs());

                }
            }
        }
    }
}
