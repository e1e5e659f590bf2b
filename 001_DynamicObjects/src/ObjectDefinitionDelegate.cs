/*
 * Handler signature that passes listeners an object definition directly, without an event-args
 * wrapper.
 */
namespace DynamicObjects
{
	public delegate void ObjectDefinitionDelegate(object sender, DObjectDefinition def);
	
}
