using System.Collections.Generic;
using System.Data;

namespace DynamicObjects
{
	/// <summary>
	/// Select and fetch dynamic objects from the data store
	/// </summary>
	public interface ISelect
	{
		/// <summary>
		/// Set the fields to be collected. This will reduce the size of the returned object.
		/// Please include the keyfield in any select field list together with the fieldentries that can be 
		/// empty
		/// </summary>
		/// <param name="fields">names of fields</param>
		/// <returns>this select object</returns>
		ISelect Select(string[] fields);
		/// <summary>
		/// Filters the objects returned
		/// </summary>
		/// <param name="filter">Use [] brackets to idenyfy fields to be filtered.
		/// If the field is prefixed with includes the prefix according to the {prefix}FieldName. 
		/// prefixing can be set in the binder: binder.Config("prefix",true);
		/// In the filter you can use "and", "or" and "," to create a filter.
		/// A "return" statement has to be in the beginning of the sql to retutn the result of the filter. 
		/// Use = instead of double == in the previous statement.</param>
		/// <param name="parameters">Parameters in filter.
		/// Uses {0}, {1}, and so on. E gWHERE {0}=this{1} and {0}=that{1}</param>
		ISelect Where(string filter, List<SelectParam> parameters);
		/// <summary>
		/// Filters the objects returned
		/// </summary>
		/// <param name="filter">Use [] brackets to idenyfy fields to be filtered.
		/// If the field is prefixed with includes the prefix according to the {prefix}FieldName. 
		/// prefixing can be set in the binder: binder.Config("prefix",true);
		/// In the filter you can use "and", "or" and "," to create a filter.
		/// </param>
		/// <param name="parameters">Parameters in filter.
		/// Uses {0}, {1}, and so on. E gWHERE {0}=this{1} and {0}=that{1}</param>
		ISelect Where(string filter, params object[] parameters);
		/// <summary>
		/// Sorts the objects returned with the syntax 'fieldname mode', e g 'name ASC'.
		/// Use brackets [] to mark a field. Ex; Order("[description], [modified] DESC").
		/// </summary>
		/// <param name="order">Set the sqlt sorting order.</param>
		ISelect Order(string order);
		/// <summary>
		/// Gets only the count best hits. Works with order so that the highes counts are returned. Default is 0 (all hits)
		/// </summary>
		/// <param name="count">Returns only count entries in select.
		/// Please compare with paging function</param>
		ISelect Top(int count);
		/// <summary>
		/// Join creates a table join between two tables in the data store.
		/// e g Join("Blogs, "[BlogGenre]=[ID], false").
		/// The field BlogGenre is in the Blogs table and ID is the key field in the previous specified table.
		/// </summary>
		/// <param name="joinObject">The object to join with</param>
		/// <param name="joinFilter">Fields included in join</param>
		/// <param name="leftJoin">Should it be a left join or inner join</param>
		ISelect Join(string joinObject, string joinFilter, bool leftJoin);
		/// <summary>
		/// The group by function defines a select sql statement's Group by condition.
		/// </summary>
		/// <param name="fields">
		/// Can be a comma ( , ) separated list as in 'email,name,url'
		/// and must have square bracket ( [] )delimitter that excludes the ( , ) separator.
		/// </param>
		ISelect GroupBy(string fields);
		/// <summary>
		/// Use this to provide distinct select to the binder. I.e only return objects that are diferent.
		/// </summary>
		ISelect Distinct();
		/// <summary>
		/// Set up paging for the returned objects.
		/// </summary>
		/// <param name="pagesize">Number of objects on the same page</param>
		/// <param name="page">Page number (i.e shift of object number)</param>
		ISelect Paging(int pagesize, int page);
		/// <summary>
		/// Access definitions for the object
		/// </summary>
		DObjectDefinition Definition { get; }
		/// <summary>
		/// Get all objects in the select. The select is lazy, meaning that it wont actually fetch any dynamic objects before
		/// this object returns and enumeration is made.
		/// </summary>
		DObjectList Objects { get; }
		/// <summary>
		/// SQL for select - not adviced to modify if you dont know what you do
		/// </summary>
		string Sql { get; set; }
		/// <summary>
		/// In most cases, this will actually return the same binder as the binder that created it. 
		/// However if a relation is returned from select this can be alterd.
		/// </summary>
		IDataBinder Binder { get; }
		/// <summary>
		/// Parameters to be added before the select is executed. Are adviced to be used if a complex filter is used,
		/// that may contain object vars and thus not parameterize properly.
		/// </summary>
		List<SelectParam> DBParameters { get; }
		/// <summary>
		/// Any Calculated fields that has been added to the select statement. 
		/// See addfielddefinition and addcalcfielddefinition for more guidance on how to create these.
		/// </summary>
		List<SelectCalcField> CalcFields { get; }
		/// <summary>
		/// Creates an empty definition for the object speded in the objectname statement. 
		/// NOTE this will clear any existing fields in the definition object. use after setting indexfield (if changed) and before anything is added.
		/// </summary>
		/// <param name="objectname">name of the object to be returned. this will be the same as the table name.
		/// same name will be used for calls to new</param>
		/// <param name="id">Should an int id be created: int not null auto_increment, primary key </param>
		/// <param name="activity">Should a boolean active field be created: bool not null </param>
		void CreateDefinition(string objectname, bool id, bool activity);


		/// <summary>
		/// Checks the prefix of a specific field. Should be used before a field is sent to update, insert and first, because these does not 
		/// use the where clause and will thus not check for prefixes. This is an alternative to settings binder.prefixlength to 0.
		/// </summary>
		/// <param name="fieldname">The field without the object prefix</param>
		/// <returns>The fieldname with the prefix</returns>
		string CheckPrefix(string fieldname);
		/// <summary>
		/// Adds a new field with the default properties to the definition
		/// </summary>
		/// <param name="objectname">Table or object name for the field</param>
		/// <param name="fieldname">the name of the field</param>
		void AddFieldDefinition(string objectname, string fieldname);
		/// <summary>
		/// Adds a calculated field to returned objects. 
		/// </summary>
		/// <param name="fieldname">The name of the field in returned object</param>
		/// <param name="fielddefinition">Sql expression to get value for returned field</param>
		/// <param name="type">Fieldtype for field</param>
		/// <param name="groupby">Use an automatic group by for all fields not mentioned in aggregation expressions</param>
		/// <param name="title">Title for field</param>
		void AddCalcFieldDefinition(string fieldname, string fielddefinition, FieldType type, bool groupby, string title);

		/// <summary>
		/// Should the rights object be checked for the operation. 
		/// If false will default to allow read, new, write, delete and all other operations.
		/// The rights and the different operations to check are based on the rightsobject and then for instance if adding a new object readrights
		/// will not be checked. (only delete and writerights). Inherent getters and setters ressolve to seting the dobject writerights and readrights 
		/// property, so this is the easiest way to check rights (in that sense).
		/// </summary>
		bool CheckRights { get; set; }
		/// <summary>
		/// If the select should automatically group by all fields not in aggregation functions. default false. 
		/// goes well with setting calculated fields with aggragation functions.
		/// </summary>
		bool AutoGroupBy { get; set; }
		/// <summary>
		/// Read only means that the object will never be stored with save again (saved =false property and false will be returned from save method). 
		/// Will also block object tables to be populated in a relation (to reduce bandwith)
		/// </summary>
		bool ReadOnly{ get; set; }
		/// <summary>
		/// Sets a fieldname to be autoincrementable and a primary key. Use indexfield="" to not use a primary key at all. This means that
		/// not objects can be updated, and an endless amount of queries will be performed when requesting object ienumerator. Not recommended.
		/// </summary>
		string IndexField { get; set; }
		/// <summary>
		/// List of tables in select
		/// </summary>
		string[] Tables { get; }
		/// <summary>
		/// If the nextnumber statement should cache the value. This is not adviced because of risk of redundancy
		/// </summary>
		bool AllowCache { get; set; }
		/// <summary>
		/// fires before the sql are executed by the databinder.
		/// </summary>
		event OnSelectDelegate OnBeforeSelect;
		/// <summary>
		/// Fires after the sql has executed and could also have data manipulated
		/// </summary>
		event OnSelectDelegate OnAfterSelect;
	}
	/// <summary>
	/// The type of data store engine used.
	/// </summary>
	public enum StormBinderType { Sql, Oledb, XML, Resource, DataSet, SqLite, Linq }
}
