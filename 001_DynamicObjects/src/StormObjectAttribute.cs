namespace DynamicObjects
{
}
