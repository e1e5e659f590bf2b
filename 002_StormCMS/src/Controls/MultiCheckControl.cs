/*
 * Edits a flag value as a group of check boxes, one per named value. The constructor takes
 * caption/value pairs and the starting value. OnInit builds a panel with one checkbox per item,
 * checked when all of the item's bits are set in that value. The Value getter sums the values of
 * the checked boxes.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;


namespace StormCMS.Controls
{
    public class MultiCheckControl : Control
    {
        public class CheckItem
        {
            public long Value { get; set; }
            public string Caption { get; set; }
            /// <summary>
            /// Stays null until OnInit creates the checkbox.
            /// </summary>
            public CheckBox Control { get; set; }

            public CheckItem(string caption, long value)
            {
                Value = value;
                Caption = caption;
            }
        }

        List<CheckItem> items = new List<CheckItem>();
        /// <summary>
        /// Read only in OnInit, so setting Value afterwards does not change the boxes.
        /// </summary>
        long enumVal = 0;

        public long Value
        {
            set
            {
                enumVal = value;
            }
            get
            {
                // Example: items 1, 2, 4 with 1 and 4 checked give 5; before OnInit it returns 0.
                long result = 0;

                foreach (CheckItem item in items)
                    if ((item.Control != null) && item.Control.Checked)
                        result += item.Value;

                return result;
            }
        }

        public MultiCheckControl()
        {
        }

        public MultiCheckControl(Dictionary<string, long> items, object val)
        {
            this.items.Clear();
            foreach (KeyValuePair<string, long> item in items)
                this.items.Add(new CheckItem(item.Key, item.Value));

            // Null or DBNull leaves 0, which checks only items whose value is 0.
            if ((val != null) && (!Convert.IsDBNull(val)))
                enumVal = Convert.ToInt64(val);
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            Panel panel = new Panel();
            panel.CssClass = "multi-check-control";
            Controls.Add(panel);
            
            // add check items
            foreach (CheckItem item in items)
            {
                CheckBox cb = new CheckBox();
                item.Control = cb;

                // set state
                cb.Checked = ((item.Value & enumVal) == item.Value);

                // set text
                cb.Text = item.Caption;

                Panel panel2 = new Panel();                
                panel2.CssClass = "multi-check-item";
                panel.Controls.Add(panel2);
                panel2.Controls.Add(cb);
            }
        }

    }
}
