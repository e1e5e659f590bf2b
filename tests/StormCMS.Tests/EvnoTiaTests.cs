/*
 * Runs the library directly against the PostgreSQL test database. The static constructor sets the
 * global StormSystem.Binder and admin tree 1, then seeds nested groups, users, memberships and
 * rights, which every test reads. The collection attribute puts the class with the other
 * "databases" classes, which xUnit does not run in parallel with each other. Tests build rights
 * through the save, member and right helpers and then query GetRights, trees, serial numbers,
 * parameter strings, logs and detail definitions. Handlers added to StormSystem events stay for
 * the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicObjects;
using EvnoTia;
using GlobalLib;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>
    /// EvnoTia as the CMS calls it, on the PostgreSQL database made from
    /// 002_StormCMS/db/schema.sql by scripts/test.sh.
    /// </summary>
    [Collection("databases")]
    public class EvnoTiaTests
    {
        /// <summary>
        /// The test database name is swapped for the system database. If the name is missing, the
        /// string is left unchanged.
        /// </summary>
        static readonly string cs = Databases.PostgreSql.Replace("Database=stormtest", "Database=stormsystest");
        static readonly StormDBDataBinder binder;
        static readonly StormUserInfo jana, petr;

        /// <summary>
        /// InitValues takes "Field=value" pairs separated by ';' and without the table prefix.
        /// </summary>
        static DObject save(string name, string values)
        {
            DObject o = binder.NewObject(name);
            o.InitValues(values);
            o.Save();
            return o;
        }
        /// <summary>
        /// The target can be "*", an object name, a tree node as "SD11_Tree:key", a record as
        /// "Object#key" or a condition as "Object$condition".
        /// </summary>
        static void right(DObject user, string target, RightsType read, RightsType write)
        {
            DObject r = binder.NewObject("SD23_Right");
            r["RightTarget"].Value = target;
            r["SD21_id"].Value = user.PrimaryKey;
            r["Read"].Value = (int)read;
            r["Write"].Value = (int)write;
            r.Save();
        }
        /// <summary>
        /// Group is stored in SD21_Group, so a group can itself be a member, as Editors is of
        /// Staff.
        /// </summary>
        static void member(DObject user, DObject group)
        {
            DObject m = binder.NewObject("SD22_Membership");
            m["SD21_id"].Value = user.PrimaryKey;
            m["SD21_Group"].Value = group.PrimaryKey;
            m.Save();
        }

        static EvnoTiaTests()
        {
            // As StormCMSSystem.Reload sets it up: the data binder, then the admin menu from the resource.
            binder = new StormDBDataBinder(StormBinderType.Linq, cs, null, 3, 5, true);
            StormSystem.Binder = binder;
            // Tree 1 is the admin menu, read from the embedded XML resource.
            StormSystem.AddTree(new StormDBDataBinder(StormBinderType.StormXml, "DynamicObjects.EvnoTia.xml", 3, 5), 1);

            DObject staff = save("SD21_User", "UserName=Staff;IsGroup=1");
            DObject editors = save("SD21_User", "UserName=Editors;IsGroup=1");
            DObject u1 = save("SD21_User", "UserName=jana;FullName=Jana Nová");
            DObject u2 = save("SD21_User", "UserName=petr");
            // Both users belong to Editors, which belongs to Staff, so Staff is reached at two
            // levels.
            member(editors, staff);
            member(u1, editors);
            member(u2, editors);
            // Staff gets read on everything; Editors get write on users and full rights on tree
            // node 3.
            right(staff, "*", RightsType.Allow, RightsType.None);
            right(editors, "SD21_User", RightsType.None, RightsType.Allow);
            right(editors, "SD11_Tree:3", RightsType.Allow, RightsType.Allow);
            // The first user has her own records: read on users, but write denied, and both denied
            // on the Staff record.
            right(u1, "SD21_User", RightsType.Allow, RightsType.Deny);
            right(u1, "SD21_User#" + staff.PrimaryKey, RightsType.Deny, RightsType.Deny);
            // The second user gets full rights on users only where the UserName is jana.
            right(u2, "SD21_User$\"{UserName}\"=\"jana\"", RightsType.Allow, RightsType.Allow);
            // The info objects are built from records read back through the binder.
            jana = new StormUserInfo(binder.GetObject("SD21_User", u1.PrimaryKey));
            petr = new StormUserInfo(binder.GetObject("SD21_User", u2.PrimaryKey));
        }

        [Fact]
        public void Users_BelongToNestedGroups()
        {
            Assert.Equal("Jana Nová", jana.FullName);
            // With true the group name must match case exactly, so "staff" fails; with false it
            // passes. "*" matches any group, and IsInGroups needs just one match.
            Assert.True(jana.IsInGroup("Staff", true));
            Assert.False(jana.IsInGroup("staff", true));
            Assert.True(jana.IsInGroup("staff", false));
            Assert.True(jana.IsInGroup("*", true));
            Assert.False(jana.IsInGroup("Nobody", false));
            Assert.True(jana.IsInGroups(true, "Nobody", "Editors"));
        }

        [Fact]
        public void Rights_ComeFromTheNearestLevelAndCombine()
        {
            // The user's own record beats the groups': her Deny stands over the Editors' Allow.
            IRights own = jana.GetRights("SD21_User", true);
            Assert.Equal(RightsType.Allow, own.Read);
            Assert.Equal(RightsType.Deny, own.Write);
            Assert.NotNull(own.RightsObject); // one record: the rights editor updates it
            // Petr has no plain record: the Editors' record and the Staff '*' one a level up.
            IRights group = petr.GetRights("SD21_User", true);
            Assert.Equal(RightsType.Allow, group.Write);
            Assert.Equal(RightsType.None, group.Read);
            // The Editors group itself gets Allow on another object from Staff's "*" a level up.
            Assert.Equal(RightsType.Allow, new StormUserInfo(binder["SD21_User"].Where("SD21_UserName='Editors'").Objects[0]).GetRights("AB01_Item", true).Read);
            // With false the same object gives None for the second user.
            Assert.Equal(RightsType.None, petr.GetRights("AB01_Item", false).Read);

            // Lower priority: a right is filled where still None, and Allow always comes in.
            var r = new StormRights { Read = RightsType.Deny, Write = RightsType.None };
            r.CombineWith(new StormRights { Read = RightsType.Allow, Write = RightsType.Deny, New = RightsType.None }, false);
            // Worked: Read Deny with Allow becomes Allow, Write None with Deny becomes Deny, and
            // New stays None.
            Assert.Equal(new[] { RightsType.Allow, RightsType.Deny, RightsType.None }, new[] { r.Read, r.Write, r.New });
        }

        [Fact]
        public void Rights_ForARecordAndUnderACondition()
        {
            DObject staff = binder["SD21_User"].Where("SD21_UserName={0}", "Staff").Objects[0];
            DObject janaObj = jana.UserObject;
            Assert.Equal(RightsType.Deny, jana.GetRights(staff, false).Read);      // SD21_User#<key>
            Assert.Equal(RightsType.Allow, jana.GetRights(janaObj, false).Read);   // plain SD21_User
            Assert.Equal(RightsType.Allow, petr.GetRights(janaObj, false).Write);  // condition true
            Assert.Equal(RightsType.Allow, petr.GetRights(staff, true).Write);     // condition false: Editors' record
            Assert.Equal(RightsType.None, petr.GetRights(staff, true).Read);
        }

        [Fact]
        public void Trees_BuildMenusWithParametersAndRights()
        {
            StormTreeItem admin = StormSystem.GetTree(1);
            Assert.Equal("Administrace", admin.Title);
            Assert.Equal(9, admin.SubItems.Count);
            Assert.Equal("SD21_User", admin.SubItems[0].ObjectDef.Name);

            // The nodes are inserted with 702 before 701, so the order A, B shows that subitems
            // follow SD11_Index, not insertion.
            binder.ExecSql("INSERT INTO SD11_Tree (SD11_id, SD11_activity, SD11_Typ, SD11_Title, SD11_Index) VALUES (700, 1, 1, 'Web', 0), (702, 1, 1, 'B', 2), (701, 1, 1, 'A', 1)", false);
            binder.ExecSql("UPDATE SD11_Tree SET SD11_SD11_id = 700, SD11_Object = 'SD21_User' WHERE SD11_id IN (701, 702)", false);
            binder.ExecSql("INSERT INTO SD10_Parameter (SD10_id, SD10_activity, SD10_SD11_id, SD10_Name, SD10_Value) VALUES (700, 1, 701, 'Filter', 'SD21_IsGroup=1')", false);
            StormTreeItem web = StormSystem.GetTree(700);
            Assert.Equal(new[] { "A", "B" }, web.SubItems.Select(i => i.Title).ToArray());
            Assert.Equal("SD21_IsGroup=1", web.SubItems[0].Params["Filter"]);   // as SystemMenu asks for it

            Assert.Equal(RightsType.Allow, admin.SubItems[1].GetUserRights(jana).Write); // SD11_Tree:3 for the Editors, with nobody logged in
            Assert.Equal(RightsType.Deny, admin.SubItems[0].GetUserRights(jana).Write);  // her own SD21_User record
        }

        [Fact]
        public void Serie_AdvancesAndFillsGaps()
        {
            foreach (string n in new[] { "F0001", "F0002", "F0004", "X0009" })
                save("SD21_User", "UserName=" + n + ";IsGroup=1;LoginDisabled=1");
            // Worked: the highest F number is 4, so the next is F0005. The X name has another
            // prefix and is not counted.
            Assert.Equal("F0005", Serie.GetNextSerieNumber("SD21_User", "SD21_UserName", binder, "F", "", 4, false, "SD21_LoginDisabled=1"));
            // With gap filling, the first free number, 3, is returned.
            Assert.Equal("F0003", Serie.GetNextSerieNumber("SD21_User", "SD21_UserName", binder, "F", "", 4, true, "SD21_LoginDisabled=1"));
            // No Q names exist, so the serie starts at 1, padded to 3 digits, with the suffix
            // appended.
            Assert.Equal("Q001/26", Serie.GetNextSerieNumber("SD21_User", "SD21_UserName", binder, "Q", "/26", 3, false));
        }

        [Fact]
        public void SystemParamsLogsAndDetails()
        {
            StormSystem.SystemParams["Host"] = "example.cz";
            StormSystem.OnGetSessionParam += name => name == "Lang" ? "en" : null;
            // SystemParam comes from SystemParams, sessionparam from the event handler and
            // {FullName} from the object's field.
            Assert.Equal("http://example.cz/en/Jana Nová", StormSystem.ProcessParamString("http://{SystemParam.Host}/{sessionparam.Lang}/{FullName}", jana.UserObject));

            string mark = Guid.NewGuid().ToString();
            StormSystem.LogMessage(LogType.Error, "failed " + mark, "detail");
            StormSystem.LogMessage(LogType.Debug, "debug " + mark, "");
            // Only the error is stored; the debug message leaves no row. The error's Type is 2.
            Assert.Equal(new[] { "failed " + mark }, binder["S002_EventLog"].Where("S002_Message LIKE {0}", "%" + mark).Objects.Select(o => o["Message"].AsString).ToArray());
            Assert.Equal(2, binder["S002_EventLog"].Where("S002_Message={0}", "failed " + mark).Objects[0]["Type"].AsInt32);

            DObject u = binder.GetObject("SD21_User", save("SD21_User", "UserName=changer;FullName=Old name").PrimaryKey);
            u["FullName"].Value = "New; name";
            // The log's Data holds the changed field's old value as "Field=old;", not the new one
            // with its ';'.
            StormSystem.LogChanges(u, binder);
            DObject log = binder["S000_ChangeLog"].Where("S000_RecId={0} AND S000_ChangeType=2", u.PrimaryKey).Objects.Single();
            Assert.Equal("SD21_FullName=Old name;", log["Data"].AsString);
            DObject filled = binder.GetObject("SD21_User", save("SD21_User", "UserName=filler;FullName=Filler").PrimaryKey);
            filled["FullName"].Value = null; // emptied and saved, then filled again
            filled.Save();
            filled["FullName"].Value = "Filler";
            StormSystem.LogChanges(filled, binder);
            // A field emptied before is logged with an empty old value.
            Assert.Equal("SD21_FullName=;", binder["S000_ChangeLog"].Where("S000_RecId={0} AND S000_ChangeType=2", filled.PrimaryKey).Objects.Single()["Data"].AsString);

            StormSystem.OnBeforeDetail += (s, e) => { if (e.Definition.Name == "SD21_User") e.Actions.Add(new StormUserAction("Reset", null)); };
            var actions = new List<StormUserAction>();
            // The detail definition is a copy of the binder's: activity defaults to 1, id is in
            // the "Záznam" category, and the handler's action is added.
            DObjectDefinition detail = StormSystem.GetDetailDefinition(this, "SD21_User", u, actions);
            Assert.Equal("Reset", actions.Single().Caption);
            Assert.NotSame(binder.Definition["SD21_User"], detail);
            Assert.Equal(1, Convert.ToInt32(detail.Fields["SD21_activity"].DefaultValue));
            Assert.Equal("Záznam", detail.Fields["SD21_id"].Category);
        }
    }
}
