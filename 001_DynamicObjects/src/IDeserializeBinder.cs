/*
 * Lets an implementer supply the object for a name and key, replacing the object passed by ref.
 */
namespace DynamicObjects
{
    public interface IDeserializeBinder
    {
        void GetObject(ref DObject obj, string name, object key);
    }
    
}
