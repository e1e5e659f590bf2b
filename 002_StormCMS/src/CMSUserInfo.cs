/*
 * Extends the base user info with an optional contact record found by the user's primary key, and
 * uses that record to choose the user's language. Serialization stores only the user's primary
 * key. Deserialization loads the user record again and runs init, which rebuilds the contact as
 * well.
 */
using System;
using System.Runtime.Serialization.Formatters;
using System.Security.Permissions;
using System.Security.Cryptography;
using EvnoTia;
using DynamicObjects;
using System.Runtime.Serialization;

namespace StormCMS
{
    [Serializable]
    public class CMSUserInfo : StormUserInfo, ISerializable
    {
        /// <summary>
        /// Stays null when no contact row matches the user or the lookup throws, so getLanguage and
        /// ReloadContact both check it first.
        /// </summary>
        private DObject contact;
        public DObject Contact
        {
            get { return contact; }
            internal set { contact = value; }
        }

        public CMSUserInfo(DObject obj) : base(obj) { }

        /// <summary>
        /// Uses the contact's Language only when that field exists in the definition and its value
        /// is not empty, otherwise "cz".
        /// </summary>
        protected override string getLanguage()
        {
            if (contact != null && contact.Definition.FindField("Language") != null && contact["Language"].AsStringN != "")
                return contact["Language"].AsStringN;
            return "cz";
        }
        protected override void init(DObject obj)
        {
            base.init(obj);
            // Any lookup failure is swallowed and leaves contact null, so the user still
            // initializes without a contact.
            try
            {
                ISelect sel = obj.Binder["WM16_Contact"].Where("WM16_SD21_id={0}", obj.PrimaryKey);
                if (sel.Objects.Count > 0)
                {
                    contact = sel.Objects[0];
                }
            }
            //unable to find contact;
            catch { } 
        }

        //for serialization
        protected CMSUserInfo(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new System.ArgumentNullException("info");

            init(StormSystem.Binder.GetObject("SD21_User", info.GetValue("SD21_id", typeof(Int32))));
        }

        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new System.ArgumentNullException("info");
            info.AddValue("SD21_id", (int)UserObject.PrimaryKey);
        }

        /// <summary>
        /// Force reload of WM16_Contact object.
        /// </summary>
        public void ReloadContact()
        {
            if (contact != null)
                contact = contact.Binder.GetObject("WM16_Contact", contact.PrimaryKey);
        }
    }


}
