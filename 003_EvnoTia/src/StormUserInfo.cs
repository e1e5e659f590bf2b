/*
 * Represents a user or a group, both read from records, with SD22_Membership records forming the
 * group hierarchy. Construction loads the user's groups and, through their constructors, the
 * groups of those groups. Rights are read from SD23_Right records: the user's own records are
 * tried first, and only when none apply are the groups searched, where the nearest level of
 * nesting wins. Membership tests look at direct groups first and then at nested ones.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DynamicObjects;

namespace EvnoTia
{
    [Serializable]
    public class StormUserInfo : ToStringObject, IUserInfo
    {
        /// <summary>
        /// Lets subclasses create an instance without a record; init can be called later.
        /// </summary>
        protected StormUserInfo()
        { }

        private DObject userObject;
        private List<StormUserInfo> groups = new List<StormUserInfo>();

        public StormUserInfo(DObject obj)
        {
            init(obj);
        }

        /// <summary>
        /// Trailing spaces are removed from the stored name.
        /// </summary>
        public string UserName
        {
            get { return userObject["UserName"].AsStringN.TrimEnd(' '); }
        }

        public string FullName
        {
            get
            {
                return userObject["FullName"].AsStringN;
            }
        }

        public object PrimaryKey
        {
            get { return userObject.PrimaryKey; }
        }

        public string Language
        {
            get { return getLanguage(); }
        }

        public DObject UserObject
        {
            get { return userObject; }
        }

        public List<StormUserInfo> Groups
        {
            get { return groups; }
        }

        /// <summary>
        /// Subclasses can override this; the base always returns 'cz'.
        /// </summary>
        protected virtual string getLanguage()
        {
            return "cz";
        }

        /// <summary>
        /// Stores the record and, when it is not null, adds a StormUserInfo for each linked
        /// SD21_Group of its SD22_Membership records; each of those loads its own groups the same
        /// way.
        /// </summary>
        protected virtual void init(DObject obj)
        {
            userObject = obj;
            if (obj != null)
            {
                foreach (DObject en in obj.Binder["SD22_Membership"].Where("SD22_SD21_id=" + obj.PrimaryKey).Objects)
                    if (en["SD21_Group"].LinkObject != null)
                        groups.Add(new StormUserInfo(en["SD21_Group"].LinkObject));
            }
        }

        /// <summary>
        /// Combines all matching right records at lower priority, so Allow wins. With
        /// conditionObject set, the part after '$' in RightTarget is filled from that record and
        /// the rule is applied only when the condition holds. Returns null when no rule applies.
        /// </summary>
        private StormRights getRights(string filter, DObject conditionObject)
        {
            ISelect sel = userObject.Binder["SD23_Right"].Where(filter);
            StormRights result = new StormRights();
            // The first matching record backs the result, so combining writes into it.
            if (sel.Objects.Count > 0)
                result.obj = sel.Objects[0];
            int okCount = 0;

            foreach (DObject obj in sel.Objects)
            {
                if (conditionObject != null)
                {
                    // The text after '$' is a condition with field placeholders; it is filled from
                    // conditionObject and parsed, and records whose condition is false are
                    // skipped.
                    string condition = obj["RightTarget"].AsStringN.Split('$')[1];
                    condition = conditionObject.ToString(condition);

                    if (!GlobalLib.Parser.ParseCondition(condition))
                        continue;
                }
                result.CombineWith(new StormRights(obj), false);
                okCount ++;
            }
            
            // Null tells the caller that no record applied, so it can try the next kind of target
            // or the groups.
            if (okCount > 0) return result;
            else return null;

            

        }

        /// <summary>
        /// Searches the rights of this user or group, puts them in rights, and returns the nesting
        /// level where they were found (0 for the user itself) or -1. With an object the targets
        /// are tried in order: 'Name#PK' for that one record, then 'Name$condition' rules, then
        /// plain 'Name'. Without one, target is matched with LIKE.
        /// </summary>
        protected int getRights(string target, int level, bool withMembership, DObject obj, ref StormRights rights)
        {
            if (userObject != null)
            {
                string asterisk = "";
                // When groups are included, records with the target '*' match any target.
                if (withMembership) asterisk = "SD23_RightTarget='*' OR ";

                if (obj == null)
                    rights = getRights(string.Format(" ({0} SD23_RightTarget LIKE '{1}') AND SD23_SD21_id={2}",
                        asterisk, target, userObject.PrimaryKey), null);
                else
                {
                    rights = getRights(string.Format(" ({0} SD23_RightTarget='{1}#{2}') AND SD23_SD21_id={3}",
                        asterisk, obj.Name, obj.PrimaryKey, userObject.PrimaryKey), null);

                    if (rights == null)
                        rights = getRights(string.Format(" ({0} SD23_RightTarget LIKE '{1}$%') AND SD23_SD21_id={3}",
                            asterisk, obj.Name, obj.PrimaryKey, userObject.PrimaryKey), obj);

                    if (rights == null)
                        rights = getRights(string.Format(" ({0} SD23_RightTarget='{1}') AND SD23_SD21_id={3}",
                            asterisk, obj.Name, obj.PrimaryKey, userObject.PrimaryKey), null);
                }
                if (rights != null) return level;

                if (withMembership)
                {
                    //Procházení uživatelské členskymi skupinami
                    int resLevel = -1;
                    // Each group is searched one level deeper; the smallest level found wins, and
                    // on a tie the earlier group wins. For example, a right on a direct group
                    // (level 1) beats one on a group of a group (level 2).
                    foreach (StormUserInfo grp in groups)
                    {
                        StormRights loc = null;
                        int locLevel = grp.getRights(target, level + 1, withMembership, obj, ref loc);
                        if (resLevel == -1 || (locLevel > -1 && locLevel < resLevel))
                        {
                            resLevel = locLevel;
                            rights = loc;
                        }
                    }
                    if (resLevel > -1) return resLevel;
                }
            }
            return -1;
        }

        /// <summary>
        /// Never returns null: with no matching record, an empty StormRights with every value None
        /// is returned.
        /// </summary>
        public IRights GetRights(string target, bool withMembership)
        {
            StormRights rights = null;
            getRights(target, 0, withMembership, null, ref rights);
            if (rights == null) return new StormRights();
            return rights;
        }

        public IRights GetRights(DObject obj, bool withMembership)
        {
            StormRights rights = null;
            getRights("", 0, withMembership, obj, ref rights);
            if (rights == null) return new StormRights();
            return rights;
        }

        /// <summary>
        /// '*' always matches. Direct groups are checked before nested ones; with casesensitive
        /// false, names are compared after ToUpper.
        /// </summary>
        public bool IsInGroup(string groupname, bool casesensitive)
        {
            if (groupname == "*") return true;

            foreach (StormUserInfo g in groups)
            {
                if (g.UserName == groupname) return true;
                if (!casesensitive && g.UserName.ToUpper() == groupname.ToUpper()) return true;
            }
            //Zanořené skupiny
            foreach (StormUserInfo g in groups)
                if (g.IsInGroup(groupname, casesensitive)) return true;

            return false;
        }

        public bool IsInGroups(bool casesensitive, params string[] groups)
        {
            foreach (string g in groups)
                if (IsInGroup(g, casesensitive)) return true;
            return false;
        }

        string IUserInfo.ToString(string format)
        {
            string res = base.ToString(format);
            return res;
        }
    }
}
