/*
 * Renders polls stored as WM15_Inquiry objects and records the votes cast through postbacks.
 * createControl loads the module's polls and parses each poll's Variants text into inquiryItem
 * entries. It can sort them by votes, then fills a main template and one item template per answer
 * with counts, percentages and postback scripts. RaisePostBackEvent handles a single-answer click
 * or a multi-checkbox submit: it raises the chosen counts, writes the text back with SetVariants,
 * marks the poll as voted in session and redirects. isVoted links session and cookie so the voted
 * state holds on later requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using StormCMS;
using DynamicObjects;

namespace StormCMS.Controls
{
    /// <summary>Order of a poll's answers by their votes.</summary>
    public enum InquirySort { None, Asc, Desc }

    public class CMInquiryControl : ModuleControl, IPostBackEventHandler
    {
        private InquirySort sort;
        public InquirySort Sort
        {
            get { return sort; }
            set { sort = value; }
        }

        /// <summary>
        /// A poll counts as voted when the session key Inquiry_&lt;id&gt; or a cookie with that
        /// name exists. If only the session entry is present, the response adds a cookie whose
        /// value is the key itself and which expires in 50 minutes, so the voted state can outlast
        /// the session.
        /// </summary>
        protected bool isVoted(string id)
        {
            string sessionKey = "Inquiry_" + id;
            if (this.Session[sessionKey] != null)
            {
                if (this.Request.Cookies[sessionKey] == null)
                {
                    this.Response.Cookies[sessionKey].Value = sessionKey;
                    this.Response.Cookies[sessionKey].Expires = DateTime.Now.AddMinutes(50);
                }
                return true;
            }
            else if (this.Request.Cookies[sessionKey] != null)
            {
                return true;
            }
            return false;
        }

        public CMInquiryControl()
            : base()
        {
            defaultItemTemplate = getDefaultResourceTemplate("InquiryItem.html");
        }

        protected override string getDefaultTemplate(DObject obj)
        {
            return getDefaultResourceTemplate("Inquiry.html");
        }

        /// <summary>
        /// Comparison for List.Sort on vote counts. Asc keeps the CompareTo order, Desc negates it,
        /// and None returns 0 for every pair. Example under Desc with counts 5 and 2: CompareTo
        /// gives 1, negated to -1, so 5 sorts first.
        /// </summary>
        int compareVariant(inquiryItem a, inquiryItem b)
        {
            int compare = a.value.CompareTo(b.value);
            switch (this.sort)
            {
                case InquirySort.Asc:
                    return compare;
                case InquirySort.Desc:
                    return -compare;
                default:
                    return 0;
            }
        }

        public void RaisePostBackEvent(string eventArgument)
        {
            if (eventArgument.ToLower().StartsWith("doclick_"))
            {
                // The argument built in createControl is DoClick_<key>_<index>, matched ignoring
                // case. For DoClick_42_3, Substring(8) leaves 42_3. The second part, 3, is the
                // answer's zero-based position in the stored Variants text, and the first part,
                // 42, is the poll key.
                string id = eventArgument.Substring(8);
                int variant = System.Convert.ToInt32(id.Split('_')[1]);
                id = id.Split('_')[0];
                // A repeat vote from the same session or cookie is dropped before the poll is
                // loaded.
                if (isVoted(id)) { return; }
                DObject obj = Binder.GetObject("WM15_Inquiry", id);

                if (obj != null)
                {
                    List<inquiryItem> variants = inquiryItem.GetVariants(obj);
                    // The index follows the unsorted order from GetVariants, which is the
                    // item.index used to build the postback even when the display was sorted.
                    variants[variant].value++;
                    inquiryItem.SetVariants(obj, variants);
                    this.Session["Inquiry_" + id] = obj.PrimaryKey;
                }

                // Redirecting to the same URL after saving makes the next request a plain GET that
                // renders the updated counts.
                this.Response.Redirect(Request.Url.ToString());
            }
            else
            {
                if (eventArgument.ToLower().StartsWith("domulti_"))
                {
                    // Multi-answer vote with argument DoMulti_<key>. Each answer's state is read
                    // from the control with id checkBox_<key>_<index>, the same id given to the
                    // item template as CheckBoxId.
                    string id = eventArgument.Substring(8);
                    if (this.Session["Inquiry_" + id] != null) { return; }
                    DObject obj = Binder.GetObject("WM15_Inquiry", id);
                    if (obj != null)
                    {
                        List<inquiryItem> variants = inquiryItem.GetVariants(obj);
                        for (int i = 0; i < variants.Count; i++)
                        {
                            // Both a WebForms CheckBox and an HtmlInputCheckBox are accepted. A
                            // missing control or an unchecked box leaves that count unchanged.
                            Control c = StormCMSSystem.FindControlFullRecursive(this, "checkBox_" + id + "_" + i);
                            if (c != null && c is CheckBox && ((CheckBox)c).Checked)
                            {
                                variants[i].value += 1;
                            }
                            if (c != null && c is HtmlInputCheckBox && ((HtmlInputCheckBox)c).Checked)
                            {
                                variants[i].value += 1;
                            }
                        }
                        inquiryItem.SetVariants(obj, variants);
                        // isVoted looks for this session entry on the next request.
                        this.Session["Inquiry_" + id] = obj.PrimaryKey;
                    }
                    this.Response.Redirect(UrlHelper.OriginalUrl);
                }
            }
        }

        protected override void createControl()
        {
            ISelect inquires = Binder["WM15_Inquiry"].Where("WM15_ModuleKey={0}", moduleKey);
            inquires = this.getSelect(inquires, "WM15_Name");
            // Visitors without editor rights, when no data filter is set, see only active polls.
            // Editors also see inactive ones.
            if (dataFilter == "" && !HasEditorRights("WM15_Inquiry"))
            {
                inquires = inquires.Where("WM15_Active=1");
            }

            // A dataCount of 0 limits non-editors to the first poll and leaves editors unlimited.
            // Any other value caps everyone at that many polls.
            if (dataCount == 0)
            {
                if (!HasEditorRights("WM15_Inquiry"))
                    inquires = inquires.Top(1);
            }
            else
                inquires = inquires.Top(dataCount);

            // When a non-editor has nothing to see, the parent is hidden and the loop below adds
            // no controls.
            if (inquires.Objects.Count == 0 && !HasEditorRights("WM15_Inquiry"))
            {
                HideParent();
            }            

            foreach (DObject obj in inquires.Objects)
            {
                List<inquiryItem> variants = inquiryItem.GetVariants(obj);
                if (sort != InquirySort.None)
                {
                    variants.Sort(compareVariant);
                }

                int total = 0;
                foreach (inquiryItem item in variants)
                {
                    total += item.value;
                }
                // Zero is replaced by 1 so the percentage below never divides by zero. With no
                // votes, every ItemPercent is 0 and TotalCount shows 1.
                if (total == 0) { total = 1; }
                string multiPostback = this.Page.ClientScript.GetPostBackEventReference(this, "DoMulti_" + obj.PrimaryKey);

                // The item template gets Voted and NotVoted as the strings true and false. The
                // main template gets Voted as a bool.
                string voted = "false";
                string notVoted = "true";
                if (isVoted(obj.PrimaryKey.ToString()))
                {
                    voted = "true";
                    notVoted = "false";
                }

                string itemsId = "inquiryItems";
                Control mainControl = createMainTemplateControl(obj, ref itemsId, new string[] { "TotalCount", "MultiPostBack", "Variants", "Voted" }, new object[] { total, multiPostback, variants, this.isVoted(obj.PrimaryKey.ToString()) });

                this.Controls.Add(mainControl);
                // The list container is found by the id in itemsId, which
                // createMainTemplateControl receives by reference and which starts as
                // inquiryItems.
                Control itemsControl = StormCMSSystem.FindControlFullRecursive(mainControl, itemsId);

                if (HasEditorRights(obj, "WM15_Inquiry"))
                {
                    createItemEdit(mainControl, "incuireItemEdit_" + obj.PrimaryKey, this.getDetailHref("WM15_Inquiry", obj.PrimaryKey.ToString()));
                }

                if (itemsControl != null)
                {
                    // ItemPosition counts from 1 in display order, which can differ from
                    // item.index after sorting.
                    int i = 1;
                    foreach (inquiryItem item in variants)
                    {
                        string postback = this.Page.ClientScript.GetPostBackEventReference(this, "DoClick_" + obj.PrimaryKey + "_" + item.index);
                        string checkBoxId = "checkBox_" + obj.PrimaryKey + "_" + item.index;
                        // After voting, the click script is replaced so it posts nothing.
                        if (isVoted(obj.PrimaryKey.ToString())) { postback = "return false;"; }

                        // ItemPercent is the rounded share of the total. For example, 1 vote of 3
                        // gives 33.33, shown as 33, and 2 of 3 gives 67.
                        Control itemControl = this.createTemplateControl(
                            this.getTemplateContent(this.itemTemplate, this.defaultItemTemplate, this.itemTemplateFile),
                            obj, ref itemsId, new string[] { "ItemPosition", "ItemText", "ItemCount", "ItemPercent", "TotalCount", "ItemPostBack", "Voted", "NotVoted", "CheckBoxId" },
                            new object[] { i, item.name, item.value, (int)System.Math.Round(100.0 * item.value / total), total, postback, voted, notVoted, checkBoxId });
                        itemsControl.Controls.Add(itemControl);
                        i += 1;
                    }
                }
            }

            // Editors get an add-poll menu attached to the first rendered control, or to this
            // control when nothing was rendered.
            if (HasEditorRights("WM15_Inquiry"))
            {
                if (this.Controls.Count > 0)
                    this.createEditMenu(this.Controls[0], "Anketa", "Přidat anketu", this.getDetailHref("WM15_Inquiry", "-1", "ModuleKey=" + moduleKey));
                else
                    this.createEditMenu(this, "Anketa", "Přidat anketu", this.getDetailHref("WM15_Inquiry", "-1", "ModuleKey=" + moduleKey));
            }
        }

        /// <summary>
        /// One answer of a poll: its text, its vote count and its zero-based position in the stored
        /// Variants text.
        /// </summary>
        private class inquiryItem
        {
            internal string name;
            public string Name
            {
                get { return name; }
                set { name = value; }
            }

            internal int value;
            public int Value
            {
                get { return value; }
                set { this.value = value; }
            }

            internal int index;

            /// <summary>
            /// Parses one Variants line. A line without = becomes a name with 0 votes.
            /// </summary>
            public inquiryItem(string s, int index)
            {
                this.index = index;
                try
                {
                    if (s.Contains("="))
                    {
                        try
                        {
                            // First tries count=name, the form SetVariants writes. 12=Yes gives 12
                            // votes named Yes. In 5=a=b only the first = splits, so the name is
                            // a=b.
                            this.name = s.Substring(s.IndexOf("=") + 1);
                            this.value = System.Convert.ToInt32(s.Split(new string[] { "=" }, StringSplitOptions.None)[0]);
                        }
                        catch
                        {
                            // Falls back to name=count, as in Yes=12. When neither side parses, as
                            // in a=b, the outer catch leaves the name a with 0 votes.
                            this.name = s.Split(new string[] { "=" }, StringSplitOptions.None)[0];
                            this.value = System.Convert.ToInt32(s.Split(new string[] { "=" }, StringSplitOptions.None)[1]);
                        }
                    }
                    else
                    {
                        this.name = s;
                    }
                }
                catch { }
            }

            public static List<inquiryItem> GetVariants(DObject obj)
            {
                List<inquiryItem> variants = new List<inquiryItem>();
                int index = 0;
                // Empty entries are dropped after splitting on Environment.NewLine, so blank lines
                // take no index.
                foreach (string s in obj["Variants"].AsStringN.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    variants.Add(new inquiryItem(s, index));
                    index += 1;
                }
                return variants;
            }

            public static void SetVariants(DObject obj, List<inquiryItem> variants)
            {
                string s = "";
                foreach (inquiryItem item in variants)
                {
                    // Each line is written back as count=name with a trailing newline, so after a
                    // vote every line is in the form the constructor tries first.
                    s += item.value.ToString() + "=" + item.name + Environment.NewLine;
                }
                obj["Variants"].Value = s;
                obj.Save();
            }
        }
    }
}
