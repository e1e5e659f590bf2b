/*
 * Shows a tab strip of the slave references of a dynamic object definition and, under it, a list
 * of the slave records that belong to one parent object. Each tab link posts back to this control
 * with "Slave$" plus the reference name. RaisePostBackEvent stores that name and rebuilds the
 * tabs, the optional task menu and the list through createList. The selected name and the parent
 * key are view-state fields, and the parent object is fetched lazily through the binder and
 * cached. OnInit must run before createList, because it builds the container elements and resolves
 * the definition.
 */
using System;
using System.Web.UI;

namespace StormCMS.Controls
{
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;


    using DynamicObjects;
    using EvnoTia;

    [ViewState]
    public class DObjectSlaves : ResourceControl, IPostBackEventHandler
    {
        /// <summary>
        /// Raised only when a tab click changes the selected reference, and only after the list has
        /// been rebuilt for the new one.
        /// </summary>
        public event EventHandler OnTabChenged;

        private HtmlGenericControl slavesControlDiv;
        private HtmlGenericControl slavesControlUl;
        private HtmlGenericControl slavesMenuDiv;
        /// <summary>
        /// When left null, Binder falls back to StormSystem.Binder.
        /// </summary>
        private IDataBinder binder = null;
        private string objectName;
        private string actionType = "task";        
        private DObjectDefinition objectDef = null;
        private DObjectListControl slaveList = null;        
        private int pageSize = 50;
        private TaskMenu subtaskMenu = null;
        private DObject _parentObject = null;

        [ViewStateField]
        private object parentObjectKey = null;

        [ViewStateField]
        private string selectedRefName = "";


        /// <summary>
        /// Searched by name on every access; null when there is no definition or no slave has that
        /// name.
        /// </summary>
        private DReferenceDefinition selectedRef
        {
            get
            {
                if (objectDef == null)
                    return null;

                foreach (DReferenceDefinition d in objectDef.Slaves)
                    if (d.Name == selectedRefName)
                        return d;

                return null;
            }
        }              

        /// <summary>
        /// Returns the cached record, reloading it only when the definition, key and selected
        /// reference are all present and the cache is empty or holds a different PrimaryKey;
        /// otherwise whatever is cached, possibly null, is returned.
        /// </summary>
        private DObject parentObject
        {
            get
            {
                if (objectDef != null &&
                    parentObjectKey != null &&
                    selectedRef != null)
                {
                    if (_parentObject == null || _parentObject.PrimaryKey != ParentObjectKey)
                        _parentObject = Binder.GetObject(selectedRef.ReferencedObjectName, parentObjectKey);

                }

                return _parentObject;
            }
        }

        public IDataBinder Binder 
        {
            get { return binder == null ? StormSystem.Binder : binder; }
            set { binder = value; }
        }	
	
        /// <summary>
        /// The setter resolves the definition at once with the current Binder; OnInit resolves it
        /// again, so a Binder set later still takes effect.
        /// </summary>
        public string ObjectName
        {
            get { return objectName; }
            set
            {
                objectName = value;
                objectDef = Binder.GetDefinition(ObjectName);
            }
        }

        public string ActionType
        {
            get { return actionType; }
            set { actionType = value; }
        }
        
        public object ParentObjectKey
        {
            get { return parentObjectKey; }
            set { parentObjectKey = value; }
        }	

        public int PageSize
        {
            get { return pageSize; }
            set { pageSize = value; }
        }

        public string SelectedRefName
        {
            get { return selectedRefName; }
            set { selectedRefName = value; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);            

            // The template must contain "slavesControlDiv"; children go in the order tab list,
            // menu div, cleaner div, then the slave list added by createList.
            slavesControlDiv = (HtmlGenericControl)getControl("slavesControlDiv");
            slavesControlUl = new HtmlGenericControl("ul");
            slavesControlDiv.Controls.Add(slavesControlUl);

            slavesMenuDiv = new HtmlGenericControl("div");
            slavesMenuDiv.Attributes["class"] = "slavesMenu";
            slavesControlDiv.Controls.Add(slavesMenuDiv);
            slavesControlDiv.Controls.Add(new LiteralControl("<div class=\"cleaner\">&nbsp;</div>"));

            objectDef = Binder.GetDefinition(objectName);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
                        
            // Rebuilds on every request so the dynamically created tabs, menu and list exist again
            // on postback.
            createList(false);
        }

        public override void DataBind()
        {
            createList(false);

            base.DataBind();
        }

        #region IPostBackEventHandler Members

        public void RaisePostBackEvent(string eventArgument)
        {
            // Slave
            if (eventArgument.StartsWith("Slave$"))
            {
                // Substring(6) strips the six-character "Slave$" prefix, e.g. "Slave$Orders" gives
                // "Orders"; the comparison happens before the assignment so a change can be
                // detected.
                bool refChanged = selectedRefName != eventArgument.Substring(6);
                selectedRefName = eventArgument.Substring(6);
                createList(refChanged);

                if (refChanged && OnTabChenged != null)
                    OnTabChenged(this, new EventArgs());
            }
        }

        #endregion

        /// <summary>
        /// refChanged is true only from a tab click that picked a different reference; it makes the
        /// list drop its stored user settings.
        /// </summary>
        private void createList(bool refChanged)
        {

            if (objectDef == null)
                return;

            // With no slave references the whole area is hidden and no list is built.
            if (objectDef.Slaves.Count == 0)
            {
                slavesControlDiv.Visible = false;
                return;
            }
            else
                slavesControlDiv.Visible = true;

            // Cleared first because this runs from OnLoad, DataBind and postbacks, and would
            // otherwise duplicate tabs and menus.
            slavesControlUl.Controls.Clear();
            slavesMenuDiv.Controls.Clear();

            foreach (DReferenceDefinition a in objectDef.Slaves)
                if (a.ReferenceIndex > -1)
                {
                    if (selectedRefName == "")
                        selectedRefName = a.Name;

                    HtmlGenericControl li = new HtmlGenericControl("li");
                    if (selectedRefName == a.Name)
                    {
                        li.Attributes["class"] = "selected";
                        // Reading parentObject here may trigger the lazy load of the parent
                        // record.
                        if (parentObject != null)
                        {
                            subtaskMenu = new TaskMenu(a, parentObject);
                            slavesMenuDiv.Controls.Add(subtaskMenu);
                        }
                        else
                            slavesMenuDiv.Controls.Add(new LiteralControl("<div class=\"taskMenuControl\">&nbsp;</div>"));
                    }
                    slavesControlUl.Controls.Add(li);
                    
                    HtmlAnchor lnk = new HtmlAnchor();
                    lnk.InnerHtml = a.ReferenceTitle;
                    lnk.HRef = Page.ClientScript.GetPostBackClientHyperlink(this, "Slave$" + a.Name);
                    li.Controls.Add(lnk);
                }

            if (selectedRef != null)
            {
                // The list instance is reused within a request; its ID includes the reference
                // name, so each tab keeps separate list state.
                if (slaveList == null)
                    slaveList = new DObjectListControl();
                if (refChanged)
                    slaveList.ClearUserSettings();

                slaveList.ID = "dObjectSlaves_ref_" + selectedRef.Name;
                slaveList.AllowDetail = true;
                slaveList.PageSize = pageSize;
                slaveList.ObjectName = selectedRef.ObjectDefinition.Name;
                slaveList.Binder = Binder;
                slaveList.Fields = selectedRef.ObjectDefinition.Parameters["TaskFields"];
                slaveList.Sort = selectedRef.ObjectDefinition.Parameters["TaskSort"];                
                string filter = selectedRef.ObjectDefinition.Parameters["TaskFilter"];
                // " 1=0 " matches no rows, so without a parent the list is empty.
                if (parentObject == null)
                    filter = " 1=0 ";
                else
                {
                    // Example: TaskFilter "Active=1", KeyFieldName "ParentId" and a referenced
                    // value 5 give " ( Active=1 ) AND  ( ParentId=5 ) ".
                    if (filter != "")
                        filter = " ( " + filter + " ) AND ";
                    filter = filter + " ( " + selectedRef.KeyFieldName + "=" + parentObject[selectedRef.ReferencedFieldName].AsStringN + " ) ";
                }
                slaveList.Filter = filter;

                // Added only once; later calls just reconfigure and rebind it.
                if (!slavesControlDiv.Controls.Contains(slaveList))
                    slavesControlDiv.Controls.Add(slaveList);

                slaveList.DataBind();

                // Links the task menu to the list so the menu can act on it.
                if (subtaskMenu != null)
                    subtaskMenu.DataControl = slaveList;
            }
        }

    }
}
