// Stand-in for the Anthem.NET library's AutoSuggestBox, written from what StormCMS's
// AutoCompleteEditor uses: a text box whose typed text is sent by callback (AutoCallBack), raising
// TextChanged; the handler binds DataSource, and the bound items come back as a list under the box,
// each written through PopupTemplate ({0} its key, {1} its content), or PopupBlankTemplate with
// ItemNotFoundMessage when there is none. Picking an item puts its TextBoxText in the box and its
// key (DataKeyField) in SelectedValue.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Web.UI;

namespace Anthem
{
    public class AutoSuggestEventArgs : EventArgs
    {
        public AutoSuggestEventArgs(string currentText)
        {
            CurrentText = currentText;
        }

        public string CurrentText { get; private set; }
    }

    /// <summary>One suggested item; its Controls, if any, are shown in the list.</summary>
    public class AutoSuggestItem : Control, INamingContainer
    {
        public AutoSuggestItem(object dataItem, string value, string textBoxText)
        {
            DataItem = dataItem;
            Value = value;
            TextBoxText = textBoxText;
        }

        public object DataItem { get; private set; }
        public string Value { get; private set; }
        public string TextBoxText { get; set; }
    }

    public class AutoSuggestItemEventArgs : EventArgs
    {
        public AutoSuggestItemEventArgs(AutoSuggestItem item)
        {
            Item = item;
        }

        public AutoSuggestItem Item { get; private set; }
    }

    public delegate void ItemDataBoundHandler(object source, AutoSuggestItemEventArgs e);

    public class AutoSuggestBox : Control, INamingContainer, IPostBackDataHandler, IPostBackEventHandler
    {
        public delegate void TextChangedEventHandler(object source, AutoSuggestEventArgs e);

        public event TextChangedEventHandler TextChanged;
        public event ItemDataBoundHandler ItemDataBound;

        private List<AutoSuggestItem> items;

        public bool AutoCallBack { get; set; }
        public string PopupTemplate { get; set; }
        public string PopupBlankTemplate { get; set; }
        public string ItemNotFoundMessage { get; set; }
        public string DataKeyField { get; set; }
        public string TextBoxDisplayField { get; set; }
        public object DataSource { get; set; }
        public string SelectedValue { get; set; }
        public string Text { get; set; }

        public AutoSuggestBox()
        {
            PopupTemplate = "<div>{1}</div>";
            PopupBlankTemplate = "<div>{1}</div>";
            ItemNotFoundMessage = "";
            SelectedValue = "";
            Text = "";
        }

        public override void DataBind()
        {
            Controls.Clear();
            items = new List<AutoSuggestItem>();
            IEnumerable data = DataSource as IEnumerable;
            if (data == null)
                return;
            foreach (object dataItem in data)
            {
                AutoSuggestItem item = new AutoSuggestItem(dataItem, field(dataItem, DataKeyField), field(dataItem, TextBoxDisplayField));
                items.Add(item);
                Controls.Add(item);
                if (ItemDataBound != null)
                    ItemDataBound(this, new AutoSuggestItemEventArgs(item));
            }
        }

        static string field(object dataItem, string name)
        {
            if (string.IsNullOrEmpty(name))
                return Convert.ToString(dataItem);
            return Convert.ToString(DataBinder.GetPropertyValue(dataItem, name));
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.RegisterRequiresPostBack(this);
        }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            if (postCollection[UniqueID] != null)
                Text = postCollection[UniqueID];
            if (postCollection[UniqueID + "_value"] != null)
                SelectedValue = postCollection[UniqueID + "_value"];
            return false;
        }

        public void RaisePostDataChangedEvent()
        {
        }

        /// <summary>The callback sent while typing.</summary>
        public void RaisePostBackEvent(string eventArgument)
        {
            if (TextChanged != null)
                TextChanged(this, new AutoSuggestEventArgs(Text));
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, Text);
            writer.AddAttribute(HtmlTextWriterAttribute.AutoComplete, "off");
            if (AutoCallBack)
                writer.AddAttribute("oninput", string.Format("Anthem_AutoSuggest(this,'{0}');", HttpUtility.JavaScriptStringEncode(UniqueID)));
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_value");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID + "_value");
            writer.AddAttribute(HtmlTextWriterAttribute.Value, SelectedValue);
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
            // the list is sent back only by the callback that bound new items
            Manager.RenderUpdatable(ClientID + "_list", writer, "div", items != null, renderItems);
        }

        void renderItems(HtmlTextWriter writer)
        {
            if (items == null)
                return;
            if (items.Count == 0)
                writer.Write(string.Format(PopupBlankTemplate, "", HttpUtility.HtmlEncode(ItemNotFoundMessage)));
            foreach (AutoSuggestItem item in items)
            {
                string content = HttpUtility.HtmlEncode(item.TextBoxText);
                if (item.Controls.Count > 0)
                {
                    using (StringWriter sw = new StringWriter())
                    {
                        using (HtmlTextWriter hw = new HtmlTextWriter(sw))
                            item.RenderControl(hw);
                        content = sw.ToString();
                    }
                }
                writer.AddAttribute("data-value", item.Value);
                writer.AddAttribute("data-text", item.TextBoxText);
                writer.AddAttribute("onmousedown", string.Format("Anthem_AutoSuggestPick(this,'{0}');", HttpUtility.JavaScriptStringEncode(ClientID)));
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                writer.Write(string.Format(PopupTemplate, HttpUtility.HtmlEncode(item.Value), content));
                writer.RenderEndTag();
            }
        }
    }
}
