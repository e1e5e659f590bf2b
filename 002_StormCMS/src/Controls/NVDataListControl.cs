/*
 * Controller-backed template control whose ControllerType defaults to the DataList controller
 * class, which NVControllerControl.createControl resolves by reflection.
 */
using System.Web.UI;
using DynamicObjects;
using EvnoTia;

using StormCMS.Controllers;

namespace StormCMS.Controls
{
    public class NVDataListControl : NVControllerControl
    {
        public NVDataListControl()
        {
            this.controllerType = "StormCMS.Controllers.DataList";
        }


        protected override void createControl()
        {
            base.createControl();
        }

    }
}
