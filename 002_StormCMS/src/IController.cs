using System;
using System.Web.UI;

namespace StormCMS
{
    /// <summary>
    /// A controller that NVControllerControl loads by type name: its event names become template
    /// variables holding the postback script, and a postback with one of them calls DoEvent.
    /// </summary>
    public interface IController
    {
        string[] GetEventNames();
        void DoEvent(object sender, ControllerEventArgs e);
        string GetEventReference(Page page, string eventName, params Object[] parameters);
    }
}
