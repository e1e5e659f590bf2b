/*
 * Shows a master list of one object type with a panel of its slave records beneath. OnInit places
 * a TaskMenu, a DObjectListControl and a DObjectSlaves into dObjectTaskDiv, configuring the list
 * from the definition's TaskFields, TaskFilter and TaskSort parameters. The TaskData taken from
 * the request's Tag holds the selected main key and slave tab. Those values are restored when the
 * controls are built and updated by the two event handlers.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using DynamicObjects;
using StormCMS.AppData;
namespace StormCMS.Controls
{
    [ViewStateAttribute]
    public class DObjectTask : ResourceControl
    {
        TaskData data;
        DObjectListControl mainListControl;
        DObjectSlaves slavesControl;
        HtmlGenericControl dObjectTaskDiv;

        #region " Kontruktor & Init "

        public DObjectTask(AppRequest req)
        {
            // The as cast yields null when Tag is not a TaskData.
            data = req.Tag as TaskData;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            
            dObjectTaskDiv = (HtmlGenericControl)getControl("dObjectTaskDiv");
            
            TaskMenu md = new TaskMenu();
            md.ObjectName = data.MainDefinition.Name;
            dObjectTaskDiv.Controls.Add(md);
            dObjectTaskDiv.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div>"));

            mainListControl = new DObjectListControl();
            mainListControl.AllowDetail = true;
            mainListControl.PageSize = 12;
            md.DataControl = mainListControl;
            mainListControl.ObjectName = data.MainDefinition.Name;


            DObjectDefinition def = data.MainDefinition;
            mainListControl.Fields = def.Parameters["TaskFields"];
            mainListControl.Filter = def.Parameters["TaskFilter"];
            mainListControl.Sort = def.Parameters["TaskSort"];
            

            // The slaves control takes its parent key from the list's selected key, so that key is
            // restored from data first.
            mainListControl.SelectedKey = data.MainSelectedKey;
            dObjectTaskDiv.Controls.Add(mainListControl);
            mainListControl.OnSelectedObjectChanged += new DSelectedObjectChanged(mainSelectedObjectChanged);


            slavesControl = new DObjectSlaves();
            slavesControl.PageSize = 10;
            slavesControl.ObjectName = md.ObjectName;
            slavesControl.ParentObjectKey = mainListControl.SelectedKey;

            // With no stored tab, the definition's first slave is chosen when any exist; otherwise
            // the stored name, possibly empty, is used.
            if (data.SlaveSelectedRef == "" && data.MainDefinition.Slaves.Count > 0) slavesControl.SelectedRefName = data.MainDefinition.Slaves[0].Name;
            else slavesControl.SelectedRefName = data.SlaveSelectedRef;

            slavesControl.ActionType = "task";
            dObjectTaskDiv.Controls.Add(slavesControl);

            slavesControl.OnTabChenged += new EventHandler(slavesControl_OnTabChenged);


        }

        /// <summary>
        /// Stores the chosen tab in TaskData so it is restored next time.
        /// </summary>
        void slavesControl_OnTabChenged(object sender, EventArgs e)
        {
            data.SlaveSelectedRef = slavesControl.SelectedRefName;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        #endregion

        #region " Events dObject"

        /// <summary>
        /// Points the slaves at the newly selected object, stores its key and rebinds, keeping the
        /// panel in step with the list.
        /// </summary>
        void mainSelectedObjectChanged(object sender, DSelectedObjectChangedEventArgs e)
        {
            if (slavesControl != null)
            {
                slavesControl.ParentObjectKey = e.NewObject.PrimaryKey;
                data.MainSelectedKey = e.NewObject.PrimaryKey;
                slavesControl.DataBind();
            }
        }
        #endregion
    }
    public class TaskData
    {
        public DObjectDefinition MainDefinition;
        public Object MainSelectedKey;
        public string SlaveSelectedRef = "";
    }
}
