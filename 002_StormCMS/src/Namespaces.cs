// Namespaces that several files import but that hold nothing these files use (kept from the
// larger solution the code came from); declared empty so that the imports resolve.
namespace PM01_Locales { }
namespace PM10_StormCMS { }
namespace PM10_Utils { }
namespace PM11_Utils { }
namespace JeffWilcox.Controls.Compression.Internal { }
namespace StormCMS.AppData { }
namespace StormCMS.app_code { }
namespace StormCMS.Core { }
namespace StormCMS.Modules.Elements.Content { }
namespace StormCMS.Properties { }
namespace StormCMSResources { }
namespace System.Web.Extensions { }
