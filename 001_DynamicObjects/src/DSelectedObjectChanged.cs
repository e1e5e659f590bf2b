/*
 * Handler signature for selected-object change notifications with sender and arguments.
 */
namespace DynamicObjects
{
	public delegate void DSelectedObjectChanged(object sender, DSelectedObjectChangedEventArgs e);
}
