/*
 * Enumerates tree item kinds as explicit integers, with MenuTree, valued 1, as its only member.
 */
namespace EvnoTia
{
    using System.Security.Cryptography;
    using System.Security.Permissions;
    using System.Data.SqlClient;


    public enum StormTreeItemType : int
    {
        MenuTree=1
    }
}
