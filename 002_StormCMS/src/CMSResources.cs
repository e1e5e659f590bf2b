// The administration's script, served through WebResource.axd (StormCMSSystem.AddJavaScriptResource)
[assembly: System.Web.UI.WebResource("StormCMS.JavaScript.StormCMS.js", "text/javascript")]

namespace StormCMS
{
    /// <summary>
    /// Marks the assembly that holds the CMS's embedded resources (default and admin templates,
    /// scripts, images, the design XML): typeof(CMSResources) is passed to GetResource.
    /// </summary>
    public class CMSResources
    {
    }
}
