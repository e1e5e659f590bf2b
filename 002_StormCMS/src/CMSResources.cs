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
