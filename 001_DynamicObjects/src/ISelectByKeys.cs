using System.Web;
using System.Web.SessionState;

namespace DynamicObjects
{
}
