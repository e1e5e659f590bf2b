namespace DynamicObjects
{
	/// <summary>
	/// None is the first member and so the default value; it is neither Allow nor Deny.
	/// </summary>
	public enum RightsType { None, Allow, Deny }
	/// <summary>
	/// Holds one RightsType per operation, alongside the RightsObject holding their data.
	/// </summary>
	public interface IRights
	{
		/// <summary>
		/// The object that contains the rights data
		/// </summary>
		DObject RightsObject { get; }

		/// <summary>
		/// Sets or gets the read rights
		/// </summary>
		RightsType Read { get; set; }
		/// <summary>
		/// Sets or gets the write rights
		/// </summary>
		RightsType Write { get; set; }
		/// <summary>
		/// Sets or gets the new rights
		/// </summary>
		RightsType New { get; set; }
		/// <summary>
		/// Sets or gets the delete rights
		/// </summary>
		RightsType Delete { get; set; }
		/// <summary>
		/// Sets or gets the special rights
		/// </summary>
		RightsType Special { get; set; }

		/// <summary>
		/// Storage for rights specific data.
		/// </summary>
		object Tag { get; set; }

		/// <summary>
		/// Combine two or more rights.
		/// </summary>
		/// <param name="addRights">New rights</param>
		/// <param name="higerPriority">Will replace explicit rights with the new rights</param>
		void CombineWith(IRights addRights, bool higerPriority);
	}
}
