/*
 * Declares the user contract that other code queries for rights on a named target or DObject,
 * group membership, identity fields and language, plus a numbered log severity scale.
 */
using System.Windows.Forms;

namespace EvnoTia
{
    public interface IUserInfo
    {
        DynamicObjects.IRights GetRights(string target,bool withMembership);
        DynamicObjects.IRights GetRights(DynamicObjects.DObject obj,bool withMembership);
        bool IsInGroup(string groupname,bool casesensitive);
        bool IsInGroups(bool casesensitive,params string[] groups);
        string UserName{get;}
        string FullName{get;}
        object PrimaryKey{get;}
        DynamicObjects.DObject UserObject{get;}
        string Language{get;}
        string ToString(string format);
    }

    /// <summary>
    /// Values are explicit integers, ordered from Debug at 0 up to Security at 3.
    /// </summary>
    public enum LogType : int
    {
        Debug=0,
        Info=1,
        Error=2,
        Security=3
    }
}
