/*
 * Defines a module contract with a single Init call that receives a DynamicObjects.IDataBinder.
 */
namespace EvnoTia
{
    public interface IStormModule
    {
        void Init(DynamicObjects.IDataBinder binder);
    }
}
