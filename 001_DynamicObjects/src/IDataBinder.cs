using System;
using System.Collections.Generic;
using System.Data;

namespace DynamicObjects
{
	/// <summary>
	/// Class to manage objects in a object collection
	/// </summary>
	public interface IDataBinder
	{
		#region Properties and Statics
	
		/// <summary>
		/// Generates a new unique ID
		/// </summary>
		/// <returns>New id</returns>
		object GetNewId();
		/// <summary>
		/// Creates a new definition. Can be changed to customize the object.
		/// </summary>
		DDefinition Definition { get; }
		/// <summary>
		/// If exceptions should be thrown happen.
		/// </summary>
		bool ThrowException { get; set; }
		/// <summary>
		/// Number of characters used as a prefix in property names.
		/// </summary>
		int PrefixLength { get; set; }
		/// <summary>
		/// Get a select object
		/// </summary>
		/// <param name="name">objectname</param>
		ISelect this[string name] { get; }
		/// <summary>
		/// Default filter added on all select statements
		/// </summary>
		string DefaultFilter { get; set; }
		/// <summary>
		/// execution time out in seconds (does not work for sqlite)
		/// </summary>
		int CommandTimeOut { get; set; }
		#endregion
		#region Public Methods
		/// <summary>
		/// Create a new dynamic object
		/// </summary>
		/// <param name="name">Name of the oject</param>
		/// <returns>New object</returns>
		DObject NewObject(string name);
		/// <summary>
		/// Create a new object of a specific definition
		/// </summary>
		/// <param name="def">Defintion of the object</param>
		/// <returns>New object</returns>
		DObject NewObject(DObjectDefinition def);
		/// <summary>
		/// Get s select object from the binder.
		/// </summary>
		/// <param name="name">Name of the sql table</param>
		/// <param name="setDefaultFilter">Should the object have the default binder filter</param>
		/// <returns>new select object</returns>
		ISelect GetSelect(string name, bool setDefaultFilter);
		/// <summary>
		/// Get s select object from the binder.
		/// </summary>
		/// <param name="sql">the sql for objects</param>
		/// <returns>new select object</returns>
		ISelect GetSelect(string sql);
		/// <summary>
		/// Load a object from the data store
		/// </summary>
		/// <param name="name">Name of the object</param>
		/// <param name="key">int or string</param>
		/// <returns>Loaded object or null</returns>		 
		DObject GetObject(string name, object key);
		/// <summary>
		/// Saves a object into the data store.
		/// </summary>
		/// <param name="obj">The object to save</param>
		/// <param name="doevents">Should the Before save and After save events be run</param>
		/// <returns>True if sucsess</returns>
		bool Save(DObject obj, bool doevents);
		/// <summary>
		/// Deletes the object from the data store
		/// </summary>
		/// <param name="obj">Object to be deleted</param>
		/// <returns>True if sucsess</returns>
		bool Delete(DObject obj);
		
		/// <summary>
		/// Deletes the object from the data store
		/// </summary>
		/// <param name="obj">Object to be deleted</param>
		/// <param name="doevents">If Delete events should be excuted</param>
		/// <param name="forever">Should the object be deleted completly (asume an Active property exists) and means that the Active property will be set to false</param>
		/// <returns>True if sucsess</returns>
		bool Delete(DObject obj, bool doevents, bool forever);

		/// <summary>
		/// Creates an array of object names in the data store
		/// </summary>
		/// <returns>Array of object names</returns>
		string[] GetObjectNames();

		/// <summary>
		/// Gets the most recent message
		/// </summary>
		string GetLastMessage();

		/// <summary>
		/// Set the object to trow error. The error messages are used from the binder object
		/// </summary>
		void ThrowMessage(string msg);

		/// <summary>
		/// Gets the definition for a object assuming an object with that name exists in the data store.
		/// </summary>
		/// <param name="name">name of the object</param>
		/// <returns>The definition or null if not found</returns>
		DObjectDefinition GetDefinition(string name);

		/// <summary>
		/// Runs an raw sql statement
		/// </summary>
		/// <param name="sql">Sql</param>
		/// <returns>DataTable with results</returns>
		DataTable GetRawSql(string sql);

		/// <summary>
		/// Runs an raw sql statement
		/// </summary>
		/// <param name="sql">Sql</param>
		/// <param name="pars">Select parameters</param>
		/// <returns>DataTable with results</returns>
		DataTable GetRawSql(string sql, List<SelectParam> pars);

		/// <summary>
		/// Runs an raw sql statement
		/// </summary>
		/// <param name="sql">Sql</param>
		/// <param name="pars">Select parameters</param>
		/// <returns>DataTable with results</returns>
		DataTable GetRawSql(string sql, params object[] pars);

		/// <summary>
		/// Runs an raw sql statement
		/// </summary>
		/// <param name="sql">Sql</param>
		/// <param name="hasResult">If a result bet be returned</param>
		/// <param name="pars">Select parameters</param>
		/// <returns>the sql execution result object</returns>
		object ExecSql(string sql, bool hasResult, List<SelectParam> pars);


		/// <summary>
		/// Runs an raw sql statement
		/// </summary>
		/// <param name="sql">Sql</param>
		/// <param name="pars">Select parameters</param>
		/// <param name="hasResult">If a result should be returned</param>
		/// <returns>the sql execution result object</returns>
		object ExecSql(string sql, bool hasResult, params object[] pars);

		/// <summary>
		/// Checks if the binders should use the prefix  or not.
		/// </summary>
		/// <param name="fieldname">Name of field</param>
		/// <param name="objectname">Name of object in store (or any other prefix to be used inside brackets)</param>
		string CheckPrefix(string fieldname, string objectname);
		/// <summary>
		/// Check if the object definition has an inbuilt prefix
		/// </summary>
		/// <param name="fieldname">The field name being checked</param>
		/// <param name="def">Object definition</param>
		/// <returns>The check prefixed field name</returns>
		string CheckPrefix(string fieldname, DObjectDefinition def);

		#endregion
		/// <summary>
		/// Returns an object that can be used in a transaction
		/// </summary>
		object BeginTransaction();
		/// <summary>
		/// Commits a transaction
		/// </summary>
		void CommitTransaction(object trans);
		/// <summary>
		/// Rolls back a transaction
		/// </summary>
		void RollBackTransaction(object trans);
		/// <summary>
		/// Returns if select object is inside a transaction
		/// </summary>
		bool IsInTransaction { get; }
		/// <summary>
		/// This is the format string for sqlite to use
		/// </summary>
		string DateTimeFormatString { get; }
		/// <summary>
		/// Fires every time a new dynamic object is created.
		/// </summary>
		event DObjectEvent OnObjectNew;
		/// <summary>
		/// Fires before the object is saved.
		/// </summary>
		event DObjectEvent OnObjectBeforeSave;
		/// <summary>
		/// Fires after the object is saved.
		/// </summary>
		event DObjectEvent OnObjectAfterSave;
		/// <summary>
		/// Fires before the object is deleted.
		/// </summary>
		event DObjectEvent OnObjectBeforeDelete;
		/// <summary>
		/// Fires after the object is deleted.
		/// </summary>
		event DObjectEvent OnObjectAfterDelete;
		/// <summary>
		/// Fires when the definition is needed in the binder
		/// </summary>
		event DObjectDefinitionEvent OnGetDefinition;
		/// <summary>
		/// Fires when the object initialization property is false. 
		/// This allows for custom initialization of dynamic object inheriting objects
		/// </summary>
		event DObjectEvent OnObjectInitialization;
		/// <summary>
		/// Fires when a binder tries to find a rights object
		/// </summary>
		event RightsEvent OnGetRights;
		/// <summary>
		/// Fires when a new object is being created and need to provide an object type.
		/// Not needed in most circumstances
		/// </summary>
		event DObjectTypeEvent OnGetObjectType;

	}
}
