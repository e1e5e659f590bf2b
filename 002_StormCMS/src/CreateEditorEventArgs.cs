/*
 * Bundles the inputs of a CreateEditorEventHandler call: a field definition, a DObject, a string
 * value and a rights-check flag, all set through the constructor with no checks on any argument.
 */
using DynamicObjects;

namespace StormCMS
{
    public delegate void CreateEditorEventHandler(object sender, CreateEditorEventArgs e);

    public class CreateEditorEventArgs
    {
        DFieldDefinition field;
        DObject obj;
        string value;
        bool checkRights;

        public DFieldDefinition Field { 
            get {
                return field;
            }
        }

        public DObject Obj {
            get {
                return obj;
            }
        }

        /// <summary>
        /// Value and CheckRights have setters, unlike Field and Obj, so a handler can overwrite
        /// them on the same instance it receives.
        /// </summary>
        public string Value
        {
            get {
                return value;
            }
            set {
                this.value = value;
            }
        }

        public bool CheckRights {
            get {
                return checkRights;
            }
            set {
                this.checkRights = value;
            }
        }


        public CreateEditorEventArgs(DFieldDefinition field, DObject obj, string value, bool checkRights)
        {
            this.field = field;
            this.obj = obj;
            this.value = value;
            this.checkRights = checkRights;
        }
    }
}
