using System.Web.UI;
using System.Web.UI.WebControls;
using DynamicObjects;
using EvnoTia;

using StormCMS.Controllers;

namespace StormCMS.Controls
{
    /// <summary>
    /// Login control driven by a user controller
    /// </summary>
    public class NVLoginControl : NVControllerControl
    {
        private UserStore userStore;
        private string yafForumUrl = "";

        public UserStore UserStore
        {
            get { return userStore; }
            set { userStore = value;}
        }

        /// <summary>
        /// Gets or sets the yaf forum URL.
        /// </summary>
        /// <value>The yaf forum URL.</value>
        public string YafForumUrl
        {
            get { return yafForumUrl; }
            set { yafForumUrl = value; }
        }



        /// <summary>
        /// Initializes a new instance of the <see cref="NVLoginControl"/> class.
        /// </summary>
        public NVLoginControl()
        {
            this.objectName = "";
            moduleKeyRequired = false;
        }

        protected override void createControl()
        {
            // A fresh controller is made on every build, so the forum URL must be set before the
            // control is created.
            this.controller = new UserController(this.userStore);
            ((UserController)this.controller).YafForumUrl = yafForumUrl;

            base.createControl();
        }
        
    }
}
