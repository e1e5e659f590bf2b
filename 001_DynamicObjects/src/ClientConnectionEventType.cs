namespace DynamicObjects
{
	/// <summary>
	/// Event types for the ClientConnectionEventHandler event
	/// </summary>
	public enum ClientConnectionEventType
	{
		/// <summary>
		/// Fires to request a connection
		/// </summary>
		GetConnection,
		/// <summary>
		/// Fires to request a transaction
		/// </summary>
		GetTransaction,
		/// <summary>
		/// Fires to set a connection
		/// </summary>
		SetConnection,
		/// <summary>
		/// Fires to set a transaction
		/// </summary>
		SetTransaction,

		/// <summary>
		/// Fires to set a connection
		/// </summary>
		ConnectionCreated
	}
	
}
