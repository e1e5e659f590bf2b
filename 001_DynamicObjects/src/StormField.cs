using DynamicObjects;

namespace DynamicObjects
{
}
