/*
 * Handler signatures for IDataBinder's rights, definition and object-type events and ISelect's
 * before/after select events.
 */
namespace DynamicObjects
{
	public delegate void RightsEvent(object sender, RightsEventArgs e);
	/// <summary>
	/// Custom comparison that returns whether obj's named property passes the test against value.
	/// </summary>
	public delegate bool CustomSelectCompareDelegate(DObject obj, string propertyname, object value);
	public delegate void OnSelectDelegate(object sender, BeforeSelectEventArgs e);
	public delegate void DObjectDefinitionEvent(object sender, DObjectDefinitionEventArgs e);
	public delegate void ClientConnectionEventHandler(object sender, ClientConnectionEventArgs e);
	public delegate void DObjectTypeEvent(object sender, DObjectTypeEventArgs e);
	  
}
