/*
 * Handler signature for IDataBinder's new, save, delete and initialization events.
 */
namespace DynamicObjects
{
	public delegate void DObjectEvent(object sender, DObjectEventArgs e);
	
}
