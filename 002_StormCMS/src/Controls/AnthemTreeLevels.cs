/*
 * Lets the user pick a path through the WM04_Tree hierarchy with cascading drop-down lists, one
 * per level. The chosen ids are kept as a semicolon-separated string in a hidden field, which
 * OnInit parses on postback to rebuild one list per saved level, each bound to the children of the
 * previous choice. Changing a list through an Anthem callback drops the later lists and levels,
 * saves the new value and, if that item has children, binds and shows the spare list. The value -1
 * means nothing chosen.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Anthem;
using DynamicObjects;

namespace StormCMS.Controls
{
    public class AnthemTreeLevels : ModuleControl
    {
        public int RootLevelId
        {
            get { return rootLevelId; }
            set { rootLevelId = value; }
        }

        public string NullText
        {
            get { return nullText; }
            set { nullText = value; }
        }

        private Anthem.Panel panel;
        private Anthem.HiddenField levelsInput;
        private Anthem.DropDownList newDropDown;
        private List<Anthem.DropDownList> dropdowns = new List<Anthem.DropDownList>();
        private int rootLevelId = -1;
        private string nullText = "";
        protected List<int> levels = new List<int>();

        public AnthemTreeLevels()
        {
        }

        /// <summary>
        /// Puts a semicolon after each id, so levels [-1, 7] become "-1;7;"; the split in OnInit
        /// drops the empty last entry.
        /// </summary>
        private void updateLevels()
        {
            string hid = "";
            for (int i = 0; i < levels.Count; i++)
            {
                hid += levels[i].ToString() + ";";
            }
            levelsInput.Value = hid;
        }

        protected override void createControl()
        {
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            panel = new Anthem.Panel();
            panel.AutoUpdateAfterCallBack = true;
            this.Controls.Add(panel);
            levelsInput = new Anthem.HiddenField();
            levelsInput.AutoUpdateAfterCallBack = true;
            levelsInput.ID = this.ID + "_levels";
            this.Controls.Add(levelsInput);

            if (IsPostBack)
            {
                // Reads the posted value from Request.Form because post data for this field is not
                // loaded yet during OnInit.
                string hid = Request.Form[levelsInput.UniqueID];
                if (!String.IsNullOrEmpty(hid))
                {
                    string[] items = hid.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    foreach (string item in items)
                    {
                        levels.Add(Convert.ToInt32(item));
                    }
                }
            }
            // A first request or empty field starts with one unselected level so the root list
            // still appears.
            if (levels.Count == 0)
            {
                levels.Add(-1);
                updateLevels();
            }
            int parentId = -1;
            // Stops at the first level whose parent has no children, so a saved path deeper than
            // the current tree is cut short.
            for (int i = 0; i < levels.Count; i++)
            {
                Anthem.DropDownList list = createList(parentId, true);
                if (list == null)
                {
                    break;
                }
                list.SelectedValue = levels[i].ToString();
                parentId = levels[i];
                dropdowns.Add(list);
                panel.Controls.Add(list);
            }
            // The spare list is created unbound and hidden; the change handler binds and shows it
            // when a chosen item has children.
            newDropDown = createList(-1, false);
            newDropDown.Visible = false;
            panel.Controls.Add(newDropDown);
        }

        /// <summary>
        /// Filters nodes by module key when set and by parent: parentId if non-negative, else
        /// RootLevelId, else nodes without a parent. The -1 NullText item is added only when
        /// NullText is set and rows exist; the returned count excludes it, and zero leaves the list
        /// unbound.
        /// </summary>
        protected int dataBindList(Anthem.DropDownList list, int parentId)
        {
            ISelect sel = Binder["WM04_Tree"];
            sel = getSelect(sel, "WM04_Title");
            if (!String.IsNullOrEmpty(moduleKey))
            {
                sel = sel.Where("WM04_ModuleKey={0}", moduleKey);
            }

            if (parentId > -1)
            {
                sel = sel.Where("WM04_WM04_id = {0}", parentId);
            }
            else if (rootLevelId > -1)
            {
                sel = sel.Where("WM04_WM04_id = {0}", rootLevelId);
            }
            else
            {
                sel = sel.Where("WM04_WM04_id IS NULL");
            }
            int count = sel.Objects.Count;
            if (count > 0)
            {
                if (!String.IsNullOrEmpty(nullText))
                {
                    sel.Objects.AddNullObject(sel.Definition, Binder, new string[] { "WM04_id", "WM04_Title" }, new object[] { -1, nullText });
                }

                list.DataSource = sel.Objects;
                list.DataValueField = "WM04_id";
                list.DataTextField = "WM04_Title";
                list.DataBind();
            }
            return count;
        }

        protected Anthem.DropDownList createList(int parentId, bool dataBind)
        {
            Anthem.DropDownList list = new Anthem.DropDownList();
            // AutoCallBack makes each selection change raise SelectedIndexChanged through an
            // Anthem callback.
            list.AutoCallBack = true;
            list.SelectedIndexChanged += new EventHandler(list_SelectedIndexChanged);
            if (dataBind)
            {
                if (dataBindList(list, parentId) > 0)
                {
                    return list;
                }
                else
                {
                    return null;
                }
            }
            return list;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Anthem.Manager.Register(this.Page);
        }

        void list_SelectedIndexChanged(object sender, EventArgs e)
        {
            Anthem.DropDownList list = (Anthem.DropDownList)sender;
            // The position shows which level changed; every list and level after it belongs to the
            // old choice and is discarded.
            int pos = dropdowns.IndexOf(list);
            int selectedValue = -1;
            if (!Int32.TryParse(list.SelectedValue, out selectedValue))
            {
                selectedValue = -1;
            }
            //hide all after this one
            for (int i = pos + 1; i < dropdowns.Count; i++)
            {
                panel.Controls.Remove(dropdowns[i]);
            }
            //remove previously hidden controls
            if (dropdowns.Count > pos + 1)
            {
                dropdowns.RemoveRange(pos + 1, dropdowns.Count - pos - 1);
            }
            //remove corresponding hidden level identifier
            if (levels.Count > pos + 1)
            {
                levels.RemoveRange(pos + 1, levels.Count - pos - 1);
            }
            //save selected value
            levels[pos] = selectedValue;
            //if not null value selected, create new ddl
            if (selectedValue > -1 && dataBindList(newDropDown, selectedValue) > 0)
            {
                levels.Add(-1);
                dropdowns.Add(list);
                newDropDown.Visible = true;
                newDropDown.SelectedValue = "-1";
            }
            // Writes the shortened path back to the hidden field so the next request's OnInit
            // rebuilds the same lists.
            updateLevels();
        }
    }
}
