/*
 * Edits per-user rights records for a chosen target. A target is either a data object name or "*",
 * or a tree node written as "SD11_Tree:" plus its id. The radio list picks the kind of target, and
 * createTargets fills the target list from it. createUsers then fills the user list and tags users
 * that already have a record for that target, and showRights shows that user's rights as two sets
 * of Allow/Deny checkboxes; each selection change reruns the later steps in this order. Save
 * writes the first set of checkboxes into the user's record for the target, creating the record if
 * needed, and Clear deletes the user's records for it. The container divs and checkboxes are
 * looked up by ID, so the control's markup must provide them.
 */
namespace StormCMS.Controls {
    using System;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using System.Xml.Xsl;

    using EvnoTia;
    using DynamicObjects;
    using System.Web;
    using System.Linq;

    public class RightsControl : ResourceControl {
        HtmlGenericControl rightsControlDiv;
        HtmlGenericControl rightsSelectsDiv;
        HtmlGenericControl rightsRightsDiv;
        HtmlGenericControl rightsMenuDiv;
        ListBox selectObjects;
        ListBox selectUsers;
        RadioButtonList radioListTargets;

        /// <summary>
        /// When no binder has been set, the system-wide binder is used.
        /// </summary>
        IDataBinder dataBinder;
        public IDataBinder DataBinder {
            get { return (dataBinder == null)?StormSystem.Binder:dataBinder; }
            set { dataBinder = value; }
        }

        /// <summary>
        /// The lists and buttons are built in OnInit on every request, so their posted selections
        /// and click events can be matched up on postback.
        /// </summary>
        protected override void OnInit(EventArgs e) {
            base.OnInit(e);
            this.rightsControlDiv = (HtmlGenericControl)this.FindControl("rightsControlDiv");
            this.rightsSelectsDiv = (HtmlGenericControl)this.FindControl("rightsSelectsDiv");
            this.rightsRightsDiv = (HtmlGenericControl)this.FindControl("rightsRightsDiv");
            this.rightsMenuDiv = (HtmlGenericControl)this.FindControl("rightsMenuDiv");

            this.selectObjects = new ListBox();
            // Mono writes the name of a list box (and so posts its choice) only when it has an ID
            this.selectObjects.ID = "selectObjects";
            this.selectObjects.CssClass = "rightsObjects";
            rightsSelectsDiv.Controls.Add(this.selectObjects);
            this.selectObjects.AutoPostBack = true;
            this.selectObjects.SelectedIndexChanged += new EventHandler(this.selectObjects_SelectedIndexChanged);

            this.selectUsers = new ListBox();
            this.selectUsers.ID = "selectUsers";
            this.selectUsers.CssClass = "rightsUsers";
            rightsSelectsDiv.Controls.Add(this.selectUsers);
            this.selectUsers.AutoPostBack = true;
            // The user list shares the target list's handler, which rebuilds the users and
            // refreshes the checkboxes; the rebuild keeps the user selection by its index.
            this.selectUsers.SelectedIndexChanged += new EventHandler(this.selectObjects_SelectedIndexChanged);
            
            Button save = new Button();
            save.Text = "Uložit změny";
            save.Click += new EventHandler(this.save_Click);
            this.rightsRightsDiv.Controls.Add(save);
            // The same variable is reused for the second button; both buttons stay in the page.
            save = new Button();
            save.Text = "Clear";
            save.Click += new EventHandler(this.clear_Click);
            this.rightsRightsDiv.Controls.Add(save);

            this.radioListTargets = new RadioButtonList();
            this.rightsMenuDiv.Controls.Add(this.radioListTargets);
            this.radioListTargets.RepeatColumns = 2;
            this.radioListTargets.RepeatDirection = RepeatDirection.Horizontal;
            this.radioListTargets.AutoPostBack = true;
            this.radioListTargets.SelectedIndexChanged += new EventHandler(this.radioListTargets_SelectedIndexChanged);
            // Item order matters: createTargets reads index 0 as objects and index 1 as the task
            // tree.
            this.radioListTargets.Items.Add("Objekty");
            this.radioListTargets.Items.Add("Strom úloh");
            this.radioListTargets.SelectedIndex = 0;
        }

        private void clear_Click(object sender, EventArgs e) {
            // Nothing happens unless both a user and a target are selected.
            if (this.selectUsers.SelectedIndex == -1 || this.selectObjects.SelectedIndex == -1) return;            

            string target = this.selectObjects.SelectedValue;
            // The user is loaded by the primary key held in the list item's value.
            StormUserInfo info = new StormUserInfo(this.DataBinder.GetObject("SD21_User", this.selectUsers.SelectedValue));

            DynamicObjects.IRights rights = info.GetRights(target, false);
            // GetRights is called again after each delete, so every record the user has for this
            // target is removed, not only the first; the loop ends once no record object is
            // returned.
            while (rights.RightsObject != null) {
                rights.RightsObject.Delete();
                rights = info.GetRights(target, false);
            }
            
            showRights();
        }

        private void radioListTargets_SelectedIndexChanged(object sender, EventArgs e) {
            // Switching the target kind rebuilds both lists in dependency order, because the
            // users' "defined" tags depend on the selected target.
            createTargets();
            createUsers();
            showRights();
        }

        private void save_Click(object sender, EventArgs e) {
            if (this.selectUsers.SelectedIndex == -1 || this.selectObjects.SelectedIndex == -1) return;

            string target = this.selectObjects.SelectedValue;
            StormUserInfo info = new StormUserInfo(this.DataBinder.GetObject("SD21_User", this.selectUsers.SelectedValue));

            DynamicObjects.IRights rights = info.GetRights(target, false);

            // When there is no record yet, a new SD23_Right is created for this target and user
            // and wrapped in StormRights, so the assignments below fill it in.
            if (rights.RightsObject == null) {
                DynamicObjects.DObject obj = this.DataBinder.NewObject("SD23_Right");
                obj["RightTarget"].Value = target;
                obj["SD21_id"].Value = this.selectUsers.SelectedValue;
                rights = new StormRights(obj);
            }
            // Only the checkObj boxes are written; the checkFull boxes are for display only.
            rights.Read = this.getRightValue("checkObjRead");
            rights.Write = this.getRightValue("checkObjWrite");
            rights.New = this.getRightValue("checkObjNew");
            rights.Delete = this.getRightValue("checkObjDel");
            rights.Special = this.getRightValue("checkObjSpec");                        
            // The record is stored through RightsObject, and the checkboxes are then reloaded from
            // storage.
            rights.RightsObject.Save();
            showRights();
        }

        /// <summary>
        /// Turns an Allow/Deny pair of checkboxes into one value, with Deny taking precedence. For
        /// "checkObjRead", both boxes checked gives Deny, only Allow gives Allow, and neither gives
        /// None. A checkbox missing from the markup causes a NullReferenceException.
        /// </summary>
        private RightsType getRightValue(string prefix) {
            if (((HtmlInputCheckBox)this.FindControl(prefix + "Deny")).Checked) return RightsType.Deny;
            if (((HtmlInputCheckBox)this.FindControl(prefix + "Allow")).Checked) return RightsType.Allow;
            return RightsType.None;
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            // The lists are built only on the first request; on postbacks they keep their posted
            // state and the event handlers rebuild whatever changed.
            if (!this.Page.IsPostBack) {
                createTargets();
                createUsers();
                showRights();
            }
        }

        private void selectObjects_SelectedIndexChanged(object sender, EventArgs e) {
            createUsers();
            showRights();
        }

        /// <summary>
        /// Adds every descendant of item depth-first, but not item itself, and indents each level
        /// by a further " - ". For example, a root's child "News" shows as "News" and that child's
        /// own child "Archive" as " - Archive". The item value, "SD11_Tree:" plus the TreeID, is
        /// the rights target.
        /// </summary>
        private void addTree(StormTreeItem item, string level) {
            foreach (StormTreeItem sub in item.SubItems) {
                this.selectObjects.Items.Add(new ListItem(level + sub.Title, "SD11_Tree:" + sub.TreeID));
                addTree(sub, level + " - ");
            }
        }

        /// <summary>
        /// Objects mode lists "*" first and then all definition names in sorted order, each name
        /// serving as both text and value. Tree mode walks every root tree. Whenever the list is
        /// not empty, its first item is selected.
        /// </summary>
        private void createTargets() {            
            this.selectObjects.Items.Clear();
            int selIndex = this.radioListTargets.SelectedIndex;
            switch (selIndex) {
                case 0: //objects
                    this.selectObjects.Items.Add("*");
                    foreach (string name in this.DataBinder.Definition.Definitions.Keys.OrderBy(n => n)) {
                        this.selectObjects.Items.Add(name);
                    }
                    break;
                case 1: //tree
                    foreach (StormTreeItem item in StormSystem.RootTrees) {
                        addTree(item, "");
                    }                    
                    break;
            }
            if (this.selectObjects.Items.Count > 0) this.selectObjects.SelectedIndex = 0;
        }

        /// <summary>
        /// Sets the checkObj boxes from GetRights(target, false) and the checkFull boxes from
        /// GetRights(target, true). A null result unchecks that whole set, and a right of None
        /// leaves both of its boxes clear.
        /// </summary>
        private void showRights() {
            if (this.selectUsers.SelectedIndex == -1 || this.selectObjects.SelectedIndex == -1) return;

            string target = this.selectObjects.SelectedValue;
            StormUserInfo info = new StormUserInfo(this.DataBinder.GetObject("SD21_User", this.selectUsers.SelectedValue));

            DynamicObjects.IRights rights = info.GetRights(target, false);
            if (rights == null) {
                ((HtmlInputCheckBox)this.FindControl("checkObjReadAllow")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkObjReadDeny")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkObjWriteAllow")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkObjWriteDeny")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkObjNewAllow")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkObjNewDeny")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkObjDelAllow")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkObjDelDeny")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkObjSpecAllow")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkObjSpecDeny")).Checked = false;
            } else {
                ((HtmlInputCheckBox)this.FindControl("checkObjReadAllow")).Checked = rights.Read == RightsType.Allow;
                ((HtmlInputCheckBox)this.FindControl("checkObjReadDeny")).Checked = rights.Read == RightsType.Deny;
                ((HtmlInputCheckBox)this.FindControl("checkObjWriteAllow")).Checked = rights.Write == RightsType.Allow;
                ((HtmlInputCheckBox)this.FindControl("checkObjWriteDeny")).Checked = rights.Write == RightsType.Deny;
                ((HtmlInputCheckBox)this.FindControl("checkObjNewAllow")).Checked = rights.New == RightsType.Allow;
                ((HtmlInputCheckBox)this.FindControl("checkObjNewDeny")).Checked = rights.New == RightsType.Deny;
                ((HtmlInputCheckBox)this.FindControl("checkObjDelAllow")).Checked = rights.Delete == RightsType.Allow;
                ((HtmlInputCheckBox)this.FindControl("checkObjDelDeny")).Checked = rights.Delete == RightsType.Deny;
                ((HtmlInputCheckBox)this.FindControl("checkObjSpecAllow")).Checked = rights.Special == RightsType.Allow;
                ((HtmlInputCheckBox)this.FindControl("checkObjSpecDeny")).Checked = rights.Special == RightsType.Deny;
            }
            
            rights = info.GetRights(target, true);
            if (rights == null) {
                ((HtmlInputCheckBox)this.FindControl("checkFullReadAllow")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkFullReadDeny")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkFullWriteAllow")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkFullWriteDeny")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkFullNewAllow")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkFullNewDeny")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkFullDelAllow")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkFullDelDeny")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkFullSpecAllow")).Checked = false;
                ((HtmlInputCheckBox)this.FindControl("checkFullSpecDeny")).Checked = false;                
            } else {
                ((HtmlInputCheckBox)this.FindControl("checkFullReadAllow")).Checked = rights.Read == RightsType.Allow;
                ((HtmlInputCheckBox)this.FindControl("checkFullReadDeny")).Checked = rights.Read == RightsType.Deny;
                ((HtmlInputCheckBox)this.FindControl("checkFullWriteAllow")).Checked = rights.Write == RightsType.Allow;
                ((HtmlInputCheckBox)this.FindControl("checkFullWriteDeny")).Checked = rights.Write == RightsType.Deny;
                ((HtmlInputCheckBox)this.FindControl("checkFullNewAllow")).Checked = rights.New == RightsType.Allow;
                ((HtmlInputCheckBox)this.FindControl("checkFullNewDeny")).Checked = rights.New == RightsType.Deny;
                ((HtmlInputCheckBox)this.FindControl("checkFullDelAllow")).Checked = rights.Delete == RightsType.Allow;
                ((HtmlInputCheckBox)this.FindControl("checkFullDelDeny")).Checked = rights.Delete == RightsType.Deny;
                ((HtmlInputCheckBox)this.FindControl("checkFullSpecAllow")).Checked = rights.Special == RightsType.Allow;
                ((HtmlInputCheckBox)this.FindControl("checkFullSpecDeny")).Checked = rights.Special == RightsType.Deny;
            }
        }

        /// <summary>
        /// Rebuilds the user list in user-name order and labels a user "- defined" when a rights
        /// record exists for the selected target. The previous selection is restored by position,
        /// not by key. For example, index 3 stays 3 when there are at least four users and falls
        /// back to 0 otherwise.
        /// </summary>
        private void createUsers() {
            int selIndex = this.selectUsers.SelectedIndex;
            string target = "";
            // With no target selected, target stays "" and every user gets a plain label.
            if (this.selectObjects.SelectedItem != null) target = this.selectObjects.SelectedValue;
            this.selectUsers.Items.Clear();
            ISelect users = this.DataBinder["SD21_User"].Order("SD21_UserName");
            foreach (DynamicObjects.DObject user in users.Objects) {                
                if (target == "" || new StormUserInfo(user).GetRights(target, false).RightsObject == null) {
                    this.selectUsers.Items.Add(new ListItem(user.ToString("{UserName}"), user.PrimaryKey.ToString()));
                } else {
                    this.selectUsers.Items.Add(new ListItem(user.ToString("{UserName} - defined"), user.PrimaryKey.ToString()));
                }
            }
            if (selIndex > -1 && selIndex < users.Objects.Count) {
                this.selectUsers.SelectedIndex = selIndex;
            } else {                
                if (users.Objects.Count > 0) this.selectUsers.SelectedIndex = 0;                
            }
        }
    }
}
