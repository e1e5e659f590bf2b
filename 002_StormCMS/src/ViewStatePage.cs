using System;
using System.Security.Policy;
using System.Security.Permissions;
using System.Reflection;

namespace StormCMS
{
    /// <summary>
    /// A page object that will save viewstate fields if it has the ViewState
    /// attribute.
    /// </summary>
    public class ViewStatePage : System.Web.UI.Page
    {
        /// <summary>
        /// This is set once per instance from the runtime type. Attribute.IsDefined also looks at
        /// base classes, so the attribute may sit on the concrete class or any ancestor.
        /// </summary>
        protected bool isViewStateControl;

        public ViewStatePage()
        {
            if (Attribute.IsDefined(this.GetType(), typeof(ViewStateAttribute)))
            {
                isViewStateControl = true;
            }
        }

        protected override void LoadViewState(object savedState)
        {
            // The base state is restored first, so the marked fields read from an already
            // populated ViewState bag.
            base.LoadViewState(savedState);

            if (isViewStateControl)
            {
                PersistFieldAttribute.loadViewState(this, this.ViewState, savedState);
            }
        }

        protected override object SaveViewState()
        {
            if (isViewStateControl)
            {
                // Marked fields must be written into ViewState before the base call serializes it.
                // Changes made after that call are not saved.
                PersistFieldAttribute.saveViewState(this, this.ViewState);
            }

            return base.SaveViewState();
        }

        protected override void OnInit(System.EventArgs e)
        {
            if (isViewStateControl)
            {
                // Persisted fields are prepared before base.OnInit raises Init, so Init handlers
                // already see them.
                PersistFieldAttribute.onInit(this, this.Context);
            }
            base.OnInit(e);

        }

        protected override void OnUnload(System.EventArgs e)
        {
            base.OnUnload(e);

            if (isViewStateControl)
            {
                // This runs after the base unload has finished.
                PersistFieldAttribute.onUnload(this, this.Context);
            }
        }
    }

    /// <summary>
    /// A control object that will save viewstate fields if it has the ViewState
    /// attribute.
    /// </summary>
    public class ViewStateAttributeControl : System.Web.UI.UserControl
    {
        protected bool isViewStateControl;

        /// <summary>
        /// When false, marked fields are not restored on postback, but they are still saved. The
        /// default is true.
        /// </summary>
        public bool LoadViewStateFields { get => loadViewStateFields; set => loadViewStateFields = value; }

        protected bool loadViewStateFields = true;

        public ViewStateAttributeControl()
        {
            if (Attribute.IsDefined(this.GetType(), typeof(ViewStateAttribute)))
            {
                isViewStateControl = true;
            }
        }

        protected override void LoadViewState(object savedState)
        {
            base.LoadViewState(savedState);

            if (loadViewStateFields && isViewStateControl)
            {
                PersistFieldAttribute.loadViewState(this, this.ViewState, savedState);
            }
        }

        protected override object SaveViewState()
        {
            if (isViewStateControl)
            {
                PersistFieldAttribute.saveViewState(this, this.ViewState);
            }

            return base.SaveViewState();
        }

        protected override void OnInit(System.EventArgs e)
        {
            if (isViewStateControl)
            {
                PersistFieldAttribute.onInit(this, this.Context);
            }
            base.OnInit(e);

        }

        protected override void OnUnload(System.EventArgs e)
        {
            base.OnUnload(e);

            if (isViewStateControl)
            {
                PersistFieldAttribute.onUnload(this, this.Context);
            }
        }
    }

    /// <summary>
    /// An attribute class used for control class (either page or user control)
    /// Used in conjunction with a PersistField attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ViewStateAttribute : Attribute
    {
        public ViewStateAttribute()
        {
        }
    }

    /// <summary>
    /// An attribute class used for a field within a control object that uses ViewState
    /// for storage.
    /// Example:
    /// [ViewStateField("my_int_1")] public int aPersistentInt;
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ViewStateFieldAttribute : PersistFieldAttribute
    {
        public ViewStateFieldAttribute() : base(PersistLocation.ViewState)
        {
        }
        public ViewStateFieldAttribute(string key) : base(PersistLocation.ViewState, key)
        {
        }
    }
}
