/*
 * Declares delegate signatures for parameterless getters, named-parameter get and set callbacks,
 * and handlers that take a sender plus StormEventArgs.
 */
namespace EvnoTia
{
    public delegate object StormGetEventHandler();
    public delegate object StormGetParamEventHandler(string name);
    public delegate void StormSetParamEventHandler(string name,object value);
    public delegate void StormEventHandler(object sender,StormEventArgs e);
}
