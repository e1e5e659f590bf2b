using System.Web.UI;
using System.Web.UI.WebControls;
using EvnoTia;

using DynamicObjects;
using StormCMS.Controllers;

namespace StormCMS.Controls
{
    public class NVBasketControl : NVControllerControl
    {


        /// <summary>
        /// Initializes a new instance of the <see cref="NVBasketControl"/> class.
        /// </summary>
        public NVBasketControl()
        {
            moduleKeyRequired = true;

        }


        protected override void createControl()
        {
            // The controller is set before the base runs, so the base skips loading a controller
            // by type name.
            controller = StormCMSSystem.GetBasket(moduleKey);
            base.createControl();
        }


    }
}
