// Stand-in for the Anthem.NET library: the callback versions of the WebForms controls StormCMS
// uses. Each derives from the System.Web.UI.WebControls class of the same name. UpdateAfterCallBack
// (this callback) and AutoUpdateAfterCallBack (every callback) send the control's new HTML back in
// the callback's reply; AutoCallBack makes a change in the browser raise the control's change event
// by callback instead of by postback.
using System;
using System.Web.UI;

namespace Anthem
{
    public class Panel : System.Web.UI.WebControls.Panel
    {
        public bool UpdateAfterCallBack { get; set; }
        public bool AutoUpdateAfterCallBack { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            Manager.RenderUpdatable(ClientID, writer, "div", UpdateAfterCallBack || AutoUpdateAfterCallBack, base.Render);
        }
    }

    public class Label : System.Web.UI.WebControls.Label
    {
        public bool AutoUpdateAfterCallBack { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            Manager.RenderUpdatable(ClientID, writer, "span", AutoUpdateAfterCallBack, base.Render);
        }
    }

    public class HiddenField : System.Web.UI.WebControls.HiddenField
    {
        public bool AutoUpdateAfterCallBack { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            Manager.RenderUpdatable(ClientID, writer, "span", AutoUpdateAfterCallBack, base.Render);
        }
    }

    public class FileUpload : System.Web.UI.WebControls.FileUpload
    {
    }

    public class Button : System.Web.UI.WebControls.Button, ICallBackControl
    {
        public string PostCallBackFunction { get; set; }
    }

    public class RadioButton : System.Web.UI.WebControls.RadioButton
    {
        public bool AutoCallBack { get; set; }
        public bool AutoUpdateAfterCallBack { get; set; }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (AutoCallBack)
                Manager.Register(this);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // set while rendering, after the view state is saved, so it is not kept there
            if (AutoCallBack)
                InputAttributes["onclick"] = Manager.callBackEvent(this, CausesValidation, ValidationGroup, null);
            Manager.RenderUpdatable(ClientID, writer, "span", AutoUpdateAfterCallBack, base.Render);
        }
    }

    public class DropDownList : System.Web.UI.WebControls.DropDownList
    {
        public bool AutoCallBack { get; set; }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (AutoCallBack)
                Manager.Register(this);
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            if (AutoCallBack)
                writer.AddAttribute(HtmlTextWriterAttribute.Onchange, Manager.callBackEvent(this, CausesValidation, ValidationGroup, null));
        }
    }
}
