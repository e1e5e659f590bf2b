/*
 * Exercises the DynamicObjects data layer directly, without the site. It covers definitions read
 * from the embedded XML and from SD tables; selects, saves, deletes, transactions and references
 * on each engine in Databases.Engines; a select cache; the SQLite schema builder; and the XML
 * binder. The Collection attribute puts the class in the databases collection, so xUnit does not
 * run it in parallel with other classes in that collection. Databases.Open(engine) supplies a
 * binder on the AB01_Item/CD02_Group data, and the expected titles, counts and sums assume the
 * data it hands back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DynamicObjects;
using DynamicObjects.DBBuilder;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>DynamicObjects on PostgreSQL, MariaDB and SQLite, and its XML/DataSet binders.</summary>
    [Collection("databases")]
    public class DatabaseTests
    {
        /// <summary>
        /// Returns each selected object's Title in the select's own order. Fields are addressed
        /// here without their table prefix.
        /// </summary>
        static string[] titles(ISelect s) { return s.Objects.Select(o => o["Title"].AsString).ToArray(); }

        [Fact]
        public void Definitions_LoadFromTheResourceAndFromSdTables()
        {
            // The embedded system definitions, as every version-3 binder reads them.
            var xml = new StormDBDataBinder(StormBinderType.StormXml, "DynamicObjects.EvnoTia.xml", 3, 5);
            DObjectDefinition membership = xml.Definition["SD22_Membership"];
            Assert.Equal("SD22_id", membership.KeyName);
            Assert.Equal("SD21_User", membership.References["refer_SD22_SD21_Group"].ReferencedObjectName);
            Assert.Equal(FieldType.DateTime, xml.Definition["SD21_User"].Fields["SD21_LastLogin"].DataType);
            // Counts the children of tree node 1 held in the embedded data.
            Assert.Equal(9, xml.GetObject("SD11_Tree", 1).Slaves["SD11_Tree", ""].Count);

            // The CMS's data binder adds the definitions kept in the database's SD tables.
            IDataBinder pg = Databases.Open("pg");
            DObjectDefinition item = pg.Definition["AB01_Item"];
            Assert.Equal("AB01_Title", item.Parameters["DataSort"]);
            Assert.Equal(typeof(double), item.Fields["AB01_Price"].PropertyType);
            Assert.Equal("CD02_Group", item.References["refer_AB01_CD02_id"].ReferencedObjectName);
            Assert.NotNull(pg.Definition["SD21_User"]);
        }

        [Theory, MemberData(nameof(Databases.Engines), MemberType = typeof(Databases))]
        public void Select_FiltersOrdersLimitsPagesAndJoins(string engine)
        {
            IDataBinder b = Databases.Open(engine);
            Assert.Equal(new[] { "Apple", "Banana", "Single", "Walnut" }, titles(b["AB01_Item"].Order("AB01_Title")));
            // {0} and {1} in Where are passed as parameters, so a string such as Apple needs no
            // quoting.
            Assert.Equal(new[] { "Walnut", "Banana" }, titles(b["AB01_Item"].Where("AB01_Count > {0} AND AB01_Title <> {1}", 4, "Apple").Order("AB01_Count")));
            // A parameter used twice, and ten or more parameters ("@par1" beside "@par10").
            Assert.Equal(new[] { "Apple", "Walnut" }, titles(b["AB01_Item"].Where("AB01_Count > {0} AND AB01_Price > {0}", 4).Order("AB01_Title")));
            // The ten zeros pad the list so that ids 1 and 3 sit in {9} and {10}.
            Assert.Equal(new[] { "Apple", "Walnut" }, titles(b["AB01_Item"].Where("AB01_id IN ({0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10})", 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 3).Order("AB01_Title")));
            Assert.Equal(new[] { "Banana", "Walnut" }, titles(b["AB01_Item"].Order("AB01_Count desc").Top(2)));
            // Here Paging(2, 1) gives the third and fourth of the ordered titles.
            Assert.Equal(new[] { "Single", "Walnut" }, titles(b["AB01_Item"].Order("AB01_Title").Paging(2, 1)));
            Assert.Equal(new[] { "Walnut" }, titles(b["AB01_Item"].Join("CD02_Group", "CD02_id = AB01_CD02_id", false).Where("CD02_Name = {0}", "Nuts")));
            // With Distinct, an item is counted once even if the join yields it more than once.
            Assert.Equal(3, b["AB01_Item"].Join("CD02_Group", "CD02_id = AB01_CD02_id", false).Where("CD02_activity = 1").Distinct().Where("AB01_Count > 4").Objects.Count);

            // Only the group column is selected, with null groups dropped; the calculated fields
            // below add the aggregates per group.
            ISelect sum = b["AB01_Item"].Select(new[] { "AB01_CD02_id" }).Where("AB01_CD02_id IS NOT NULL").GroupBy("AB01_CD02_id").Order("AB01_CD02_id");
            sum.AddCalcFieldDefinition("Total", "SUM(AB01_Count)", FieldType.Integer, false, "Total");
            sum.AddCalcFieldDefinition("AB01_Most", "MAX(AB01_Count)", FieldType.Integer, false, "Most"); // named with its prefix
            // Per group, the sum and the largest count are read back, e.g. 17 in total with 12 the
            // largest. The prefixed AB01_Most is read back as Most.
            Assert.Equal(new[] { "17/12", "7/7" }, sum.Objects.Select(o => o["Total"].AsInt32 + "/" + o["Most"].AsInt32).ToArray());

            Assert.Equal(2, b.GetRawSql("SELECT * FROM AB01_Item WHERE AB01_CD02_id = {0}", 2).Rows.Count);
            // ExecSql hands back the scalar as an object, so it is converted before comparing.
            Assert.Equal(26, Convert.ToInt32(b.ExecSql("SELECT SUM(AB01_Count) FROM AB01_Item WHERE AB01_activity = {0}", true, 1)));
        }

        [Fact]
        public void SelectCache_KeepsSelectsApartThatDifferInTheTenthParameter()
        {
            // The binder Open returns is discarded; the test builds its own binder on
            // Databases.SqLite.
            Databases.Open("sqlite");
            var b = new StormDBDataBinder(StormBinderType.SqLite, Databases.SqLite, null, 3, 5, false);
            var cache = new Dictionary<string, object>();
            // A hit sets e.Result for the binder to use; a miss leaves it untouched.
            b.OnGetCache += (s, e) => { object r; if (cache.TryGetValue(e.CacheKey, out r)) e.Result = r; };
            b.OnSetCache += (s, e) => cache[e.CacheKey] = e.Result;
            string ids = "AB01_id IN ({0},{1},{2},{3},{4},{5},{6},{7},{8},{9})";
            Assert.Equal(new[] { "Apple" }, titles(b["AB01_Item"].Where(ids, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1)));
            Assert.Equal(new[] { "Banana" }, titles(b["AB01_Item"].Where(ids, 0, 0, 0, 0, 0, 0, 0, 0, 0, 2)));
        }

        [Theory, MemberData(nameof(Databases.Engines), MemberType = typeof(Databases))]
        public void Objects_AreCreatedSavedDeletedAndRolledBack(string engine)
        {
            IDataBinder b = Databases.Open(engine);
            // Both made before either is saved: each gets its own id and row.
            DObject a = b.NewObject("AB01_Item"), c = b.NewObject("AB01_Item");
            a["Title"].Value = "Cherry";
            a["Count"].Value = 3;
            c["Title"].Value = "Date";
            Assert.True(c.Save());
            Assert.True(a.Save());
            Assert.NotEqual(a.PrimaryKey, c.PrimaryKey);
            Assert.Equal("Cherry", b.GetObject("AB01_Item", a.PrimaryKey)["Title"].AsString);
            Assert.Equal("Date", b.GetObject("AB01_Item", c.PrimaryKey)["Title"].AsString);

            DObject apple = b.GetObject("AB01_Item", 1);
            apple["Count"].Value = 50;
            Assert.True(apple.Save());
            Assert.Equal(50, b.GetObject("AB01_Item", 1)["Count"].AsInt32);

            // The soft-deleted row can still be read, with activity 0.
            Assert.True(b.GetObject("AB01_Item", 2).Delete());       // soft: activity = 0
            Assert.Equal(0, b.GetObject("AB01_Item", 2)["activity"].AsInt32);
            // With both flags set, the row is removed outright, so GetObject then returns null.
            Assert.True(b.Delete(b.GetObject("AB01_Item", 3), true, true));
            Assert.Null(b.GetObject("AB01_Item", 3));

            // apple is the object already saved with Count 50. Its save at 60 inside the
            // transaction is undone by the rollback, so a fresh read shows 50.
            object t = b.BeginTransaction();
            apple["Count"].Value = 60;
            apple.Save();
            b.RollBackTransaction(t);
            Assert.Equal(50, b.GetObject("AB01_Item", 1)["Count"].AsInt32);
        }

        [Theory, MemberData(nameof(Databases.Engines), MemberType = typeof(Databases))]
        public void References_LookUpByStringKeyAndListSlaves(string engine)
        {
            IDataBinder b = Databases.Open(engine);
            // The key is given as a string and still finds the item.
            DObject walnut = b.GetObject("AB01_Item", "3");
            Assert.Equal("Walnut", walnut["Title"].AsString);
            Assert.Equal("Nuts", walnut["CD02_id"].LinkObject["Name"].AsString);
            // Item 5 has no group, so its link object is null.
            Assert.Null(b.GetObject("AB01_Item", "5")["CD02_id"].LinkObject);

            DObject fruit = b.GetObject("CD02_Group", 1);
            Assert.Equal(new[] { "Apple", "Banana" }, fruit.Slaves["AB01_Item", ""].Select(o => o["Title"].AsString).OrderBy(s => s).ToArray());
            // The new slave hangs under fruit. Saving fruit saves kiwi too, with its CD02_id
            // filled from fruit's key, 1.
            DObject kiwi = fruit.Slaves.NewObject("AB01_Item", "", true);
            kiwi["Title"].Value = "Kiwi";
            Assert.True(fruit.Save());
            Assert.Equal(1, b.GetObject("AB01_Item", kiwi.PrimaryKey)["CD02_id"].AsInt32);
        }

        [Fact]
        public void SqLiteBuilder_CreatesTablesThatReadBack()
        {
            string file = Path.Combine(Path.GetTempPath(), "stormcms-built.sqlite");
            // The fixed temporary file is deleted first, so the schema is built on an empty
            // database.
            if (File.Exists(file)) File.Delete(file);
            // Tables for the system objects, then the CMS's way of writing them and a plain binder
            // that reads the tables' own description back.
            var design = new StormDBDataBinder(StormBinderType.StormXml, "DynamicObjects.EvnoTia.xml", 3, 5);
            var target = new SqLiteDataBinder("Data Source=" + file) { PrefixLength = 5, DefaultFilter = " (#PREFIX#activity=1) " };
            // Creates tables for the definitions read from the embedded XML.
            new SqLiteDBBuilder(design.Definition, target).CreateShema(false);
            var writer = new StormDBDataBinder(StormBinderType.SqLite, "Data Source=" + file, 3, 5);

            // A group is an SD21_User row with IsGroup 1. SD22_Membership links a user to a group
            // through two references to SD21_User.
            DObject group = writer.NewObject("SD21_User");
            group["UserName"].Value = "Editors";
            group["IsGroup"].Value = 1;
            Assert.True(group.Save());
            DObject user = writer.NewObject("SD21_User");
            user["UserName"].Value = "eva";
            user.Save();
            DObject member = writer.NewObject("SD22_Membership");
            member["SD21_id"].Value = user.PrimaryKey;
            member["SD21_Group"].Value = group.PrimaryKey;
            member.Save();

            // The plain binder reads the key name and field types back from the built tables.
            Assert.Equal("SD21_id", target.GetDefinition("SD21_User").KeyName);
            Assert.Equal(typeof(int), target.GetDefinition("SD21_User").Fields["SD21_IsGroup"].PropertyType);
            Assert.Equal("Editors", target.GetObject("SD22_Membership", member.PrimaryKey)["SD21_Group"].LinkObject["UserName"].AsString);
            // Only eva's IsGroup was left unset, so she alone matches IS NULL.
            Assert.Equal(new[] { "eva" }, target["SD21_User"].Where("SD21_IsGroup IS NULL").Objects.Select(o => o["UserName"].AsString).ToArray());
        }

        [Fact]
        public void XmlBinder_ReadsFiltersSavesAndWritesBack()
        {
            string file = Path.Combine(Path.GetTempPath(), "stormcms-items.xml");
            // The item binder from LibraryTests is written to a temporary file, which both binders
            // below read.
            using (Stream st = File.Create(file))
                LibraryTests.ItemBinder().Write(st, true);

            var fromFile = new XMLDataBinder(file, true) { PrefixLength = 5, DefaultFilter = " (#PREFIX#activity=1) " };
            // Ordering ignores case: descending gives Cherry before banana, and the ascending
            // reread gives banana first.
            Assert.Equal(new[] { "Cherry", "banana" }, fromFile["AB01_Item"].Where("AB01_Count > {0}", 6).Order("AB01_Title desc").Objects.Select(o => o["Title"].AsString).ToArray());
            DObject added = fromFile.NewObject("AB01_Item");
            added["Title"].Value = "Elder";
            added["Count"].Value = 9;
            // activity is set explicitly because the default filter shows only rows with activity
            // 1.
            added["activity"].Value = 1;
            Assert.True(added.Save());
            fromFile.GetObject("AB01_Item", 1).Delete();

            using (Stream st = File.OpenRead(file))
            {
                // A second binder reads the file from a stream. It sees the added Elder and no
                // longer lists the deleted item 1, so both changes reached the file.
                var reread = new XMLDataBinder(st, true) { PrefixLength = 5, DefaultFilter = " (#PREFIX#activity=1) " };
                Assert.Equal(new[] { "banana", "Cherry", "Elder" }, reread["AB01_Item"].Order("AB01_Title").Objects.Select(o => o["Title"].AsString).ToArray());
            }
            // Built from the embedded resource name alone, the binder reads rows of the system
            // objects' own table.
            Assert.Equal("SD21", new XMLDataBinder("DynamicObjects.EvnoTia.xml").GetObject("SD01_Object", 5)["SD01_Prefix"].AsString);
        }
    }
}
