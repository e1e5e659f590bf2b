using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using DynamicObjects;
using EvnoTia;

using StormCMS.Controllers;

namespace StormCMS.Controls
{
    /// <summary>
    /// Article or temporary UserArticle
    /// </summary>
    public class NVArticle : NVControllerControl
    {

        /// <summary>
        /// Gets or sets the name of the request parameter holding the article id.
        /// </summary>
        /// <value>The request parameter name.</value>
        public string RequestDetailId
        {
            get { return requestDetailId; }
            set { requestDetailId = value; }
        }

        private string requestDetailId = "articleId";
        /// <summary>
        /// Initializes a new instance of the <see cref="NVArticle"/> class.
        /// </summary>
        public NVArticle()
        {
            this.objectName = "WM02_Article";
            moduleKeyRequired = true;
        }

        /// <summary>
        /// The incoming sort is ignored; newest articles come first unless DataSort is set.
        /// </summary>
        protected override ISelect getSelect(ISelect sel, string defaultSort)
        {            
            // The module-key filter is added here explicitly, on top of the generic one in the
            // base.
            sel = base.getSelect(sel, "WM02_Date DESC").Where("WM02_ModuleKey='" + moduleKey + "'");
            // Users without editor rights see only visible articles.
            if (!StormCMSSystem.HasEditorRights(null, this.objectName, moduleKey))
                sel = sel.Where("WM02_Visible=1");
            // A non-empty id narrows the list to one article; a non-numeric value makes
            // Convert.ToInt32 throw.
            if (Page.Request[requestDetailId] != null && Page.Request[requestDetailId] != "")
                sel = sel.Where("WM02_id=" + Convert.ToInt32(Page.Request[requestDetailId]));

            return sel;
        }

        protected override void createControl()
        {
            // Templates use isDetail to tell the single-article view from the list.
            this.formats.Add("isDetail",(Page.Request[requestDetailId] != null && Page.Request[requestDetailId] != ""));
            base.createControl();
        }
    }
}
