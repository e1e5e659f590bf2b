/*
 * Holds the data of one named controller event: the page that raised it, the event name, a
 * dictionary of named values in Formats, and a RefreshUrl flag that starts false. Page can be set
 * only through the constructor.
 */
using System;
using System.Collections.Generic;

namespace StormCMS
{
    public class ControllerEventArgs
    {
        private string eventName;
        public string EventName
        {
            get { return eventName; }
            set { eventName = value; }
        }

        private Dictionary<String, object> formats = new Dictionary<string, object>();

        public Dictionary<String, object> Formats
        {
            get { return formats; }
            set { formats = value; }
        }

        private bool refreshUrl=false;
        public bool RefreshUrl
        {
            get { return refreshUrl; }
            set { refreshUrl = value; }
        }
        private System.Web.UI.Page page;

        public System.Web.UI.Page Page
        {
            get { return page; }
        }

        /// <summary>
        /// A null formats argument replaces the empty dictionary from the field initializer, so
        /// Formats then returns null.
        /// </summary>
        public ControllerEventArgs(System.Web.UI.Page page, String eventName, Dictionary<String, object> formats)
        {
            this.eventName = eventName;
            this.formats = formats;
            this.page = page;
        }
    }
}
