/*
 * Carries an object, its object name, a module key and a user ID into a GetUserRightsEventHandler
 * call, along with an IRights instance. The four inputs are set only by the constructor and
 * exposed read-only.
 */
using EvnoTia;
using DynamicObjects;

namespace StormCMS
{
    public delegate void GetUserRightsEventHandler(object sender, UserRightsArgs e);

    public class UserRightsArgs
    {

        DObject obj;
        string objectName;
        string moduleKey;
        /// <summary>
        /// Each instance starts with its own new StormRights and Rights has no setter, so a handler
        /// can't swap in another object; any change must go through that object's own members.
        /// </summary>
        IRights rights = new StormRights();
        int userId;

        public IRights Rights
        {
            get
            {
                return rights;
            }
        }

        public int UserId {
            get {
                return userId;
            }
        }

        /// <summary>
        /// objekt. muze byt null!
        /// </summary>
        public DObject Obj
        {
            get
            {
                return obj;
            }
        }

        /// <summary>
        /// jmeno storm objektu
        /// </summary>
        public string ObjectName
        {
            get
            {
                return objectName;
            }
        }

        /// <summary>
        /// jmeno modulu. muze sem byt dano ID modulu
        /// </summary>
        public string ModuleKey
        {
            get
            {
                return moduleKey;
            }
        }

        /// <summary>
        /// No argument is checked, so null or empty values pass straight through to the getters.
        /// </summary>
        public UserRightsArgs(DObject obj, string objectName, string moduleKey, int userId)
        {
            this.obj = obj;
            this.objectName = objectName;
            this.moduleKey = moduleKey;
            this.userId = userId;
        }
    }
}
