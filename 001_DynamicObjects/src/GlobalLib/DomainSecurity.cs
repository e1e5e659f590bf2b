namespace GlobalLib
{
}
