#region Using directives

using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using DynamicObjects;
using EvnoTia;
using System.ComponentModel;
using GlobalLib;
using System.IO;

#endregion Using directives

namespace StormCMS.Controls
{
    /// <summary>
    /// Menu with a link for creating a new object and an optional export of the list to Excel.
    /// </summary>
    public class TaskMenu : ResourceControl
    {
        string objectName = "";

        private HtmlGenericControl taskMenuControlDiv;
        private HtmlGenericControl taskMenuUL;

        private DObjectListControl dataControl;

        private DReferenceDefinition slaveRef;
        private DObject parentObject;

        /// <summary>
        /// Gets or sets the name of the object.
        /// </summary>
        /// <value>The name of the object.</value>
        public string ObjectName
        {
            get { return objectName; }
            set { objectName = value; }
        }
        /// <summary>
        /// Gets or sets the data control.
        /// </summary>
        /// <value>The data control.</value>
        public DObjectListControl DataControl
        {
            get { return dataControl; }
            set { dataControl = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskMenu"/> class.
        /// </summary>
        public TaskMenu()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskMenu"/> class.
        /// </summary>
        /// <param name="objName">Name of the obj.</param>
        public TaskMenu(string objName)        
        {
            this.objectName = objName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskMenu"/> class.
        /// </summary>
        /// <param name="rdef">The rdef.</param>
        /// <param name="parentObj">The parent obj.</param>
        public TaskMenu(DReferenceDefinition rdef, DObject parentObj)
        {
            ObjectName = rdef.ObjectDefinition.Name;

            parentObject = parentObj;
            slaveRef = rdef;
        }


        /// <summary>
        /// Raises the <see cref="E:System.Web.UI.Control.Load"/> event.
        /// </summary>
        /// <param name="e">The <see cref="T:System.EventArgs"/> object that contains the event data.</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            
            // The container div comes from the resource template, so the template must hold an
            // element with this id or the cast and Add fail.
            taskMenuControlDiv = (HtmlGenericControl)getControl("taskMenuControlDiv");
            taskMenuUL = new HtmlGenericControl("ul");
            taskMenuControlDiv.Controls.Add(taskMenuUL);
            HtmlGenericControl li = new HtmlGenericControl("li");
			li.Attributes["class"] = "newObject";
            taskMenuUL.Controls.Add(li);

            HtmlAnchor add = new HtmlAnchor();
            string href = "DSystem.aspx?cm_action=detail&objectname="+this.objectName;
            // The NewValues pair pre-fills the new record's key field with the parent's referenced
            // value; %3d is the URL-encoded "=", so it reads e.g. "&NewValues=ParentId%3d42".
            if (slaveRef != null && parentObject != null)
            {
                href = href + "&NewValues=" + slaveRef.KeyFieldName + "%3d" + parentObject[slaveRef.ReferencedFieldName].AsStringN;
            }
            // The detail link is routed through GetSecureReqest rather than used raw.
            add.HRef = StormCMSSystem.GetSecureReqest(href);
            li.Controls.Add(add);

            add.Controls.Add(new LiteralControl("<div class=\"newObject\">&nbsp;</div>"));
            // The export entry is rendered only when a list control is attached, since the click
            // handler reads from it.
            if (dataControl != null)
            {
                li = new HtmlGenericControl("li");
                li.Attributes["class"] = "excelExport";
                taskMenuUL.Controls.Add(li);

                add = new HtmlAnchor();
                // The export runs as a server-side postback on the anchor, not as a plain link.
                add.ServerClick += new EventHandler(add_ServerClick);
                li.Controls.Add(add);
                add.Controls.Add(new LiteralControl("<div class=\"excelExport\">&nbsp;</div>"));
            }
        }

        /// <summary>
        /// Writes the bound list as an HTML table served with an Excel content type, so the
        /// spreadsheet program opens it as a sheet.
        /// </summary>
        void add_ServerClick(object sender, EventArgs e)
        {
            // Clearing first drops any page markup already buffered, so the download holds only
            // the export.
            Response.Clear();
            Response.ContentType = "application/vnd.ms-excel; charset=utf-8;";
            Response.Write("<html><head><meta content=\"application/vnd.ms-excel; charset=utf-8\" http-equiv=\"content-type\"></head><body>");
            Response.AddHeader("Content-Disposition", "attachment; filename=\""+"export"+"\"");

            using (StringWriter sw = new StringWriter())
            {
                using (HtmlTextWriter htw = new HtmlTextWriter(sw))
                {
                    DataGrid dg = new DataGrid();
                    // Rebinds so the exported objects are current before the grid reads them.
                    dataControl.DataBind();
                    dg.DataSource = dataControl.Objects;
                    // Columns are built from the control's field list, so only those fields
                    // appear, headed by their display names.
                    dg.AutoGenerateColumns = false;

                    foreach (DFieldDefinition field in dataControl.GetFilds())
                    {
                        BoundColumn col = new BoundColumn();
                        col.DataField = field.Name;
                        col.HeaderText = field.DisplayName;
                        dg.Columns.Add(col);
                    }
                    dg.DataBind();
                    dg.GridLines = GridLines.None;
                    dg.HeaderStyle.Font.Bold = true;
                    dg.RenderControl(htw);
                    Response.Write(sw.ToString());

                    Response.Write("</body></html>");
                    // Ending the response stops the rest of the page from being appended to the
                    // file.
                    Response.End();
                }
            }
        }

    }

}
