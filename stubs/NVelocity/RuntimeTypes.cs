// Stand-in for the NVelocity runtime parts that StormCMSSystem names in the engine settings
// (by typeof(...).AssemblyQualifiedName): VelocityEngine.Init loads each named type. Templates
// here are evaluated from strings only, so these parts carry no members of their own.
namespace NVelocity.Runtime.Resource
{
    public class ResourceManagerImpl
    {
    }
}

namespace NVelocity.Runtime.Resource.Loader
{
    public class FileResourceLoader
    {
    }
}

namespace NVelocity.Runtime.Directive
{
    public class DirectiveManager
    {
    }
}
