/*
 * Implements the controller interface with no events: it lists no event names, ignores every
 * dispatched event and returns an empty script reference.
 */
using System;
using System.Web;
using System.Web.UI;


namespace StormCMS.Controllers {
    public class DataList :IController{
        public DataList() {
        }

        public string[] GetEventNames() {
          return new string[] {};
        }

        public void DoEvent(object sender, ControllerEventArgs e) {
        }


        public string GetEventReference(Page page, string eventName, params Object[] parameters) {
            return "";
        }

   }
}
