/*
 * Handler signature for serialization events, receiving a sender and
 * DObjectSerializationEventArgs.
 */
namespace DynamicObjects
{
    public delegate void DObjectSerializationEvent(object sender, DObjectSerializationEventArgs e);
    
}
