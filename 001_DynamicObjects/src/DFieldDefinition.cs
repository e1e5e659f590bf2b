using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection.Emit;
using System.Reflection;
using System.Linq;
using GlobalLib;

namespace DynamicObjects
{
    /// <summary>
    /// Runtime description of one field, exposed to property grids as a PropertyDescriptor; the
    /// descriptor name is the field name.
    /// </summary>
    [Serializable]
    public class DFieldDefinition : PropertyDescriptor
    {
        /// <summary>
        /// Name of field;
        /// </summary>
        protected internal string name; // Name of field;

        /// <summary>
        /// Type shown in editor
        /// </summary>
        internal Type displayType = null;

        /// <summary>
        /// Type of field
        /// </summary>
        internal Type type;

        /// <summary>
        /// Is null value allowed
        /// </summary>
        protected internal bool allowNull = true; // Is null value allowed

        /// <summary>
        /// DefaultValue
        /// </summary>
        protected internal object defaultValue = Convert.DBNull; // DefaultValue

        /// <summary>
        /// AutoIncrement
        /// </summary>
        protected internal bool AutoIncrement = false; // AutoIncrement

        /// <summary>
        /// Display name
        /// </summary>
        protected internal string displayName = ""; // Display name

        /// <summary>
        /// Description
        /// </summary>
        protected internal string description = ""; // Description

        /// <summary>
        /// Category
        /// </summary>
        internal string group = "Obecné"; // Category

        /// <summary>
        /// Is this property browsable via editor?
        /// </summary>
        protected internal bool isBrowsable = true; // Is this property browsable via editor?

        /// <summary>
        /// Is this field read-only?
        /// </summary>
        protected internal bool isReadOnly = false; // Is this field read-only?

        /// <summary>
        /// Is this field calculated?
        /// </summary>
        protected internal bool calculated = false; // Is this field calculated?

        /// <summary>
        /// How this field should be displayed in property grid or edit form?
        /// </summary>
        protected internal FieldEditorType editorType = FieldEditorType.Default; // How this field should be displayed in property grid or edit form?

        /// <summary>
        /// List of field parameters
        /// </summary>
        protected internal ParamList fieldParams = new ParamList(); // List of field parameters

        /// <summary>
        /// Drives the default editor choice in EditorType when editorType is left at Default.
        /// </summary>
        internal FieldType dataType = FieldType.Integer; // Data type

        protected internal DObjectDefinition ObjectDefinition; // Link to parent DObjectDefinition

        /// <summary>
        /// Reference
        /// </summary>
        protected internal DReferenceDefinition reference = null; // Reference

        /// <summary>
        /// Reference
        /// </summary>
        public DReferenceDefinition Reference { get { return reference; } }

        /// <summary>
        /// AllowNull
        /// </summary>
        public bool AllowNull
        {
            get
            {
                return allowNull;
            }
            set
            {
                allowNull = value;
            }
        }

        /// <summary>
        /// Default value for new object
        /// </summary>
        public object DefaultValue
        {
            get
            {
                return defaultValue;
            }
            set
            {
                defaultValue = value;
            }
        }

        /// <summary>
        /// Is this field calc?
        /// </summary>
        public bool IsCalculated
        {
            get
            {
                return calculated;
            }
        }

        /// <summary>
        /// How should this property be displayed in property grid or edit form?
        /// </summary>
        public FieldEditorType EditorType
        {
            get
            {
                // Explicit editor types win; only Default is resolved from the reference and data
                // type.
                if (editorType == FieldEditorType.Default)
                {
                    // A reference takes precedence over the data type, so a referencing Boolean
                    // field still gets a lookup.
                    if (reference != null)
                        return FieldEditorType.Lookup;
                    switch (dataType)
                    {
                        case FieldType.Boolean:
                            return FieldEditorType.CheckBox;
                        case FieldType.DateTime:
                            return FieldEditorType.DateTime;
                        case FieldType.Float:
                        case FieldType.Double:
                            return FieldEditorType.Double;
                        case FieldType.Integer:
                        case FieldType.LongInt:
                            return FieldEditorType.Integer;
                        case FieldType.Text:
                            return FieldEditorType.Memo;
                        default:
                            return FieldEditorType.Text;
                    }
                }
                return editorType;
            }
            set
            {
                editorType = value;
            }
        }

        /// <summary>
        /// Data type
        /// </summary>
        public FieldType DataType
        {
            get
            {
                return dataType;
            }
            set
            {
                dataType = value;
            }
        }

        /// <summary>
        /// Parameters
        /// </summary>
        public ParamList Params
        {
            get
            {
                return fieldParams;
            }
            set
            {
                fieldParams = value;
            }
        }

        /// <summary>
        /// Get reference objec
        /// </summary>
        /// <param name="instanceObject"></param>
        /// <returns></returns>
        public DObject GetRefObject(DObject instanceObject)
        {
            // Returns null when there is no reference or the value is null or DBNull, so the
            // select is never built with an empty key.
            if (reference == null || instanceObject[name].IsNullOrDBNull)
                return null;
            // The key value goes in as a {0} argument of Where; the first match wins if the
            // referenced field is not unique.
            ISelect s = instanceObject.binder.GetSelect(reference.ReferencedObjectName, false).Where(
                reference.ReferencedFieldName + "={0}", instanceObject[name].AsStringN
            );
            if (s.Objects.Count == 0)
                return null;
            return s.Objects[0];
        }

        /// <summary>
        /// Works out displayType once; later calls return at once, so editor type or parameter
        /// changes made afterwards do not change the cached type.
        /// </summary>
        private void checkType()
        {
            if (displayType != null)
                return;
            // Uses the raw editorType because ComboBox kinds are never derived from Default; the
            // "Values" parameter holds the literals and "Flags" set to "1" or "true" marks a flags
            // enum.
            if (editorType == FieldEditorType.ComboBoxWithValues || editorType == FieldEditorType.ComboBox)
                displayType = createEnumType("enum_" + name, fieldParams["Values"], fieldParams["Flags"] == "1" || fieldParams["Flags"].ToLower() == "true");

            // The later checks read EditorType, so Default resolved to CheckBox or Lookup also
            // gets a display type here.
            if (EditorType == FieldEditorType.CheckBox)
                displayType = typeof(bool);

            if (EditorType == FieldEditorType.Lookup)
                displayType = typeof(DObject);

            if (EditorType == FieldEditorType.Password)
                displayType = typeof(string);
            
        }


        /// <summary>
        /// Builds or reuses an enum type in one shared dynamic module; the name must be unique per
        /// module, so repeated calls for the same name reuse the stored builder.
        /// </summary>
        internal static Type createEnumType(string name, string values, bool flags)
        {
            // A name already defined keeps its first literals; values passed on later calls are
            // ignored.
            if (dynamicEnums.ContainsKey(name))
                return dynamicEnums[name].CreateType();

            // The run-only assembly and module are created on first use and shared by all fields
            // for the life of the AppDomain.
            if (moduleBuilder == null)
            {
                AssemblyName assemblyName = new AssemblyName();
                assemblyName.Name = "EmittedAssembly";
                assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
                moduleBuilder = assemblyBuilder.DefineDynamicModule("EmittedModule");
            }
            // The underlying type is long so explicit values parsed with Convert.ToInt64 fit.
            EnumBuilder enumBuilder = moduleBuilder.DefineEnum(name, TypeAttributes.Public, typeof(long));
            if (flags)
                enumBuilder.SetCustomAttribute(new CustomAttributeBuilder(typeof(FlagsAttribute).GetConstructor(Type.EmptyTypes), new object[] { }));
            // Plain entries are numbered 1, 2, 3 by position, counting every non-empty entry
            // including "value=name" ones; "A;5=B;C" gives A=1, B=5, C=3.
            long cnt = 0;
            foreach (string val in values.Split(';'))
            {
                // Empty entries, such as from a trailing ';', are skipped and do not advance the
                // counter.
                if (val != "")
                {
                    cnt++;
                    // For "value=name" the number comes first and the literal name second.
                    string[] vals = val.Split('=');
                    if (vals.Length == 1)
                        enumBuilder.DefineLiteral(val, cnt);
                    else
                        enumBuilder.DefineLiteral(vals[1], Convert.ToInt64(vals[0]));
                }
            }
            // Stored before CreateType, so a failure in CreateType still leaves the builder
            // recorded.
            dynamicEnums.Add(name, enumBuilder);
            return enumBuilder.CreateType();
        }

        /// <summary>
        /// Shared across all field definitions and not synchronised.
        /// </summary>
        static private SortedList<string, EnumBuilder> dynamicEnums = new SortedList<string, EnumBuilder>();

        static private ModuleBuilder moduleBuilder;
        static private AssemblyBuilder assemblyBuilder;

        /// <summary>
        /// Is read-only field?
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                return isReadOnly;
            }
            set
            {
                isReadOnly = value;
            }

        }

        /// <summary>
        /// late prebinding
        /// </summary>
        /// <param name="value"></param>
        public void SetDisplayName(string value)
        {
            displayName = value;
        }

        /// <summary>
        /// Constructor with all parameters
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="displayType"></param>
        /// <param name="objectDefinition"></param>
        /// <param name="allowNull"></param>
        /// <param name="defaultValue"></param>
        /// <param name="autoIncrement"></param>
        /// <param name="displayName"></param>
        /// <param name="description"></param>
        /// <param name="group"></param>
        /// <param name="isBrowsable"></param>
        /// <param name="isReadOnly"></param>
        /// <param name="calculated"></param>
        /// <param name="editorType"></param>
        /// <param name="fieldParams"></param>
        /// <param name="dataType"></param>
        /// <param name="reference"></param>
        protected DFieldDefinition(string name, Type type, Type displayType, DObjectDefinition objectDefinition, bool allowNull, object defaultValue, bool autoIncrement, string displayName, string description, string group, bool isBrowsable, bool isReadOnly, bool calculated, FieldEditorType editorType, ParamList fieldParams, FieldType dataType, DReferenceDefinition reference)
            : this(name)
        {
            // Fields are set again here after the name-only constructor, which only set the name.
            this.name = name;
            this.type = type;
            this.displayType = displayType;
            this.ObjectDefinition = objectDefinition;
            this.allowNull = allowNull;
            this.defaultValue = defaultValue;
            this.AutoIncrement = autoIncrement;
            this.displayName = displayName;
            this.description = description;
            this.group = group;
            this.isBrowsable = isBrowsable;
            this.isReadOnly = isReadOnly;
            this.calculated = calculated;
            this.editorType = editorType;
            this.fieldParams = fieldParams;
            this.dataType = dataType;
            this.reference = reference;
        }

        /// <summary>
        /// Return memberwise copy
        /// </summary>
        /// <returns></returns>
        public DFieldDefinition Clone()
        {
            // Copy shares fieldParams, reference, ObjectDefinition and the cached displayType with
            // the source.
            return new DFieldDefinition(name, 
                type, 
                displayType, 
                ObjectDefinition, 
                allowNull, 
                defaultValue, 
                AutoIncrement, 
                displayName, 
                description, 
                group, 
                isBrowsable, 
                isReadOnly, 
                calculated, 
                editorType, 
                fieldParams, 
                dataType, 
                reference
            );
        }

        /// <summary>
        /// Constructor for virtuals
        /// </summary>
        /// <param name="name"></param>
        public DFieldDefinition(string name)
            : base(name, null)
        {
            this.name = name;
        }

        #region System.ComponentModel

        /// <summary>
        /// System.ComponentModel resetew value to default
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        public override bool CanResetValue(object component)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// System.ComponentModel returs value
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        public override object GetValue(object component)
        {
            // Null and DBNull pass through unchanged before any display conversion.
            object v = ((DObject)component)[name].Value;
            if (v == null || Convert.IsDBNull(v))
                return v;
            // checkType must run before displayType is tested, or the first read would skip
            // conversion.
            checkType();
            if (displayType != null)
            {
                switch (EditorType)
                {
                    case FieldEditorType.Password:
                        // Passwords are always shown masked; the stored value never reaches the
                        // grid.
                        v = "******";
                        break;
                    case FieldEditorType.ComboBox:
                        // ComboBox stores the literal name, so the stored text is parsed by name.
                        v = Enum.Parse(displayType,v.ToString());
                        break;
                    case FieldEditorType.ComboBoxWithValues:
                        // ComboBoxWithValues stores the number, which maps to the literal with
                        // that value.
                        v = Enum.ToObject(displayType,v);
                        break;
                    case FieldEditorType.CheckBox:
                        // Integer-backed checkboxes are turned into a bool; other backing types
                        // pass as stored.
                        if (type == typeof(int))
                            v = ((DObject)component)[name].AsBoolNullFalse;
                        break;
                    case FieldEditorType.Lookup:
                        if (reference != null)
                        {
                            try
                            {
                                // Shows the referenced object's formatted text rather than the
                                // key; no match shows an empty string.
                                DObject o = GetRefObject((DObject)component); 
                                if (o == null)
                                    return "";
                                return o.ToString(reference.ReferenceTextFormat);
                            }
                            catch (Exception ex)
                            {
                                // Lookup errors are shown as text in the grid instead of being
                                // thrown to it.
                                return "Chyba reference: " + ex.Message;
                            }
                        }
                        break;
                    case FieldEditorType.Memo:
                        break;
                    case FieldEditorType.ComboMemo:
                        break;
                    default:
                        break;

                }
            }
            return v;
        }

        /// <summary>
        /// System.ComponentModel resets value to default
        /// </summary>
        /// <param name="component"></param>
        public override void ResetValue(object component)
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// System.ComponentModel sets value
        /// </summary>
        /// <param name="component"></param>
        /// <param name="value"></param>
        public override void SetValue(object component, object value)
        {
            // Encrypts only when the "Encrypt" parameter is exactly "1" and the value is not null
            // or DBNull; otherwise the value is converted to the field's storage type.
            if (EditorType == FieldEditorType.Password && Params["Encrypt"] == "1" && value != null && ! Convert.IsDBNull(value))
                ((DObject)component)[name].Value = SecurityCrypt.EncryptText(value.ToString());
            else
                ((DObject)component)[name].Value = Convert.ChangeType(value, type);
        }

        /// <summary>
        /// System.ComponentModel serialize value?
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        public override bool ShouldSerializeValue(object component)
        {
            return true;
        }

        /// <summary>
        /// System.ComponentModel - name of property
        /// </summary>
        public override string Name
        {
            get
            {
                return name;
            }
        }

        /// <summary>
        /// System.ComponentModel - category
        /// </summary>
        public override string Category
        {
            get
            {
                return group;
            }
        }

        /// <summary>
        /// System.ComponentModel type of value
        /// </summary>
        public override Type PropertyType
        {
            get
            {
                // Resolves the editor-facing type so combo fields show as enums, lookups as
                // DObject and checkboxes as bool.
                checkType(); // check type for combobox
                if (displayType != null)
                    return displayType;
                else
                    return type;
            }
        }

        /// <summary>
        /// System.ComponentModel type of value
        /// </summary>
        public override bool IsReadOnly
        {
            get
            {
                return isReadOnly;
            }
        }

        /// <summary>
        /// System.ComponentModel type of value
        /// </summary>
        public override Type ComponentType
        {
            get
            {
                return typeof(DObject);
            }
        }

        /// <summary>
        /// System.ComponentModel display name
        /// </summary>
        public override string DisplayName
        {
            get
            {
                // An empty display name falls back to the base descriptor's display name.
                if (displayName == "")
                    return base.DisplayName;
                else
                    return displayName;
            }
        }

        /// <summary>
        /// System.ComponentModel- get or set description
        /// </summary>
        public override string Description
        {
            get
            {
                if (description != "")
                    return description;
                return base.Description;
            }
        }

        /// <summary>
        /// Is visible in editor?
        /// </summary>
        public override bool IsBrowsable
        {
            get
            {
                return isBrowsable;
            }
        }
        #endregion
    }


    /// <summary>
    /// Comparer of References via index
    /// </summary>
    public class DReferenceIndexComparer : IComparer<DReferenceDefinition>
    {
        /// <summary>
        /// Orders references by ReferenceIndex only; equal indexes compare as equal.
        /// </summary>
        public int Compare(DReferenceDefinition x, DReferenceDefinition y)
        {
            return x.ReferenceIndex.CompareTo(y.ReferenceIndex);
        }
    }
}
