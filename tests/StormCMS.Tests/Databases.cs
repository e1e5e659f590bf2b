/*
 * Gives the tests a data binder for each of three engines over the same freshly made tables and
 * rows. Engines yields one engine key per entry, in the object-array shape that xUnit member data
 * takes, and each key is then passed to Open. Open drops or deletes what an earlier call left and
 * creates and seeds the tables through a plain binder. It then returns that binder, configured by
 * hand for MariaDB and SQLite, or, on PostgreSQL, seeds the SD definition tables and returns a
 * StormDBDataBinder over the same connection string. Because every call starts over, rows written
 * by one test are gone at the next Open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DynamicObjects;

namespace StormCMS.Tests
{
    /// <summary>
    /// The database engines that run here (started by scripts/test.sh), each with the test tables
    /// made anew: CD02_Group and AB01_Item (AB01_CD02_id → CD02_Group), S001_generator, and on
    /// PostgreSQL the SD tables that describe them, as the CMS keeps its definitions.
    /// </summary>
    public static class Databases
    {
        /// <summary>
        /// Environment variables override both server connection strings; without them the local
        /// ports given here are used.
        /// </summary>
        public static readonly string PostgreSql = Environment.GetEnvironmentVariable("STORMCMS_TEST_PG")
            ?? "Host=127.0.0.1;Port=5544;Username=postgres;Database=stormtest";
        public static readonly string MariaDb = Environment.GetEnvironmentVariable("STORMCMS_TEST_MARIA")
            ?? "Server=127.0.0.1;Port=3344;Uid=root;Database=stormtest";
        /// <summary>
        /// A temporary file, which Open deletes so that SQLite starts each call with an empty
        /// database.
        /// </summary>
        public static readonly string SqLite = "Data Source=" + Path.Combine(Path.GetTempPath(), "stormcms-test.sqlite");

        public static IEnumerable<object[]> Engines()
        {
            yield return new object[] { "pg" };
            yield return new object[] { "maria" };
            yield return new object[] { "sqlite" };
        }

        /// <summary>A binder over freshly made test tables, set up as the CMS sets up its binders.</summary>
        public static IDataBinder Open(string engine)
        {
            IDataBinder b;
            // Column types default to PostgreSQL's, where float is double precision. MariaDB takes
            // double because its float is single precision, and SQLite takes AUTOINCREMENT on an
            // integer key.
            string key = "int PRIMARY KEY", dbl = "float";
            if (engine == "pg")
            {
                b = new PGSqlDataBinder(PostgreSql);
                // AB01_Item is dropped before CD02_Group, which it references, so the referenced
                // table's drop is not refused.
                foreach (string t in new[] { "AB01_Item", "CD02_Group", "S001_generator", "SD01_Object", "SD02_Property", "SD10_Parameter" })
                    b.ExecSql("DROP TABLE IF EXISTS " + t, false);
            }
            else if (engine == "maria")
            {
                b = new MySqlDataBinder(MariaDb);
                dbl = "double";
                foreach (string t in new[] { "AB01_Item", "CD02_Group", "S001_generator" })
                    b.ExecSql("DROP TABLE IF EXISTS " + t, false);
            }
            else
            {
                string file = SqLite.Substring("Data Source=".Length);
                if (File.Exists(file)) File.Delete(file);
                b = new SqLiteDataBinder(SqLite);
                key = "integer PRIMARY KEY AUTOINCREMENT";
            }
            // CD02_Group is created first because AB01_CD02_id in AB01_Item references it.
            b.ExecSql("CREATE TABLE CD02_Group (CD02_id " + key + ", CD02_activity int DEFAULT 1, CD02_Name varchar(50))", false);
            b.ExecSql("CREATE TABLE AB01_Item (AB01_id " + key + ", AB01_activity int DEFAULT 1, AB01_Title varchar(100), AB01_Count int, AB01_Price " + dbl
                + ", AB01_CD02_id int REFERENCES CD02_Group (CD02_id))", false);
            b.ExecSql("CREATE TABLE S001_generator (S001_id int, S001_server varchar(50))", false);
            b.ExecSql("INSERT INTO S001_generator VALUES (100, 'test')", false);
            b.ExecSql("INSERT INTO CD02_Group (CD02_id, CD02_activity, CD02_Name) VALUES (1, 1, 'Fruit'), (2, 1, 'Nuts')", false);
            // Row 4 has activity 0, so the activity filter has something to leave out. Row 5 has a
            // NULL group, so a reference without a target is covered.
            b.ExecSql("INSERT INTO AB01_Item (AB01_id, AB01_activity, AB01_Title, AB01_Count, AB01_Price, AB01_CD02_id) VALUES "
                + "(1, 1, 'Apple', 5, 12.5, 1), (2, 1, 'Banana', 12, 3, 1), (3, 1, 'Walnut', 7, 20, 2), (4, 0, 'Old', 1, 1, 2), (5, 1, 'Single', 2, 2, NULL)", false);

            if (engine == "pg")
            {
                // The CMS's data binder: definitions from the embedded resource, then from the SD tables.
                b.ExecSql("CREATE TABLE SD01_Object (SD01_id int PRIMARY KEY, SD01_activity int DEFAULT 1, SD01_Prefix varchar(10), SD01_Name varchar(50), SD01_Title varchar(100))", false);
                b.ExecSql("CREATE TABLE SD02_Property (SD02_id int PRIMARY KEY, SD02_activity int DEFAULT 1, SD02_SD01_id int, SD02_Index int, SD02_Name varchar(50), "
                    + "SD02_Required int, SD02_Type int, SD02_DefaultValue varchar(100), SD02_Editor int, SD02_Title varchar(100), SD02_GroupName varchar(50), "
                    + "SD02_LinkObject varchar(50), SD02_LinkKey varchar(50), SD02_LinkIndex int, SD02_LinkTitle varchar(100), SD02_LinkTextFormat varchar(100))", false);
                b.ExecSql("CREATE TABLE SD10_Parameter (SD10_id int PRIMARY KEY, SD10_activity int DEFAULT 1, SD10_SD01_id int, SD10_SD02_id int, SD10_SD11_id int, SD10_Name varchar(50), SD10_Value varchar(2000))", false);
                // Object 101 describes AB01_Item and 102 CD02_Group by prefix. Property 4 has an
                // empty name and links to CD02_Group, shown as {Name}. The SD10 row sorts items by
                // AB01_Title.
                b.ExecSql("INSERT INTO SD01_Object VALUES (101, 1, 'AB01', 'Item', 'Items'), (102, 1, 'CD02', 'Group', 'Groups')", false);
                b.ExecSql("INSERT INTO SD02_Property (SD02_id, SD02_activity, SD02_SD01_id, SD02_Index, SD02_Name, SD02_Type, SD02_Title, SD02_LinkObject, SD02_LinkTextFormat) VALUES "
                    + "(1, 1, 101, 0, 'Title', 1, 'Title', NULL, NULL), (2, 1, 101, 1, 'Count', 2, 'Count', NULL, NULL), (3, 1, 101, 2, 'Price', 5, 'Price', NULL, NULL), "
                    + "(4, 1, 101, 3, '', 2, 'Group', 'CD02_Group', '{Name}'), (5, 1, 102, 0, 'Name', 1, 'Name', NULL, NULL)", false);
                b.ExecSql("INSERT INTO SD10_Parameter (SD10_id, SD10_activity, SD10_SD01_id, SD10_Name, SD10_Value) VALUES (1, 1, 101, 'DataSort', 'AB01_Title')", false);
                return new StormDBDataBinder(StormBinderType.Linq, PostgreSql, null, 3, 5, true);
            }
            // The other engines get by hand what definitions would give: a prefix length of 5, the
            // length of "AB01_" and "CD02_", and a filter on each table's activity column.
            b.PrefixLength = 5;
            b.DefaultFilter = " (#PREFIX#activity=1) ";
            // Only MariaDB has the item-to-group reference declared here, matching property 4 of
            // the PostgreSQL definitions: AB01_CD02_id to CD02_Group.CD02_id, titled Group and
            // shown as {Name}.
            if (engine == "maria")
                b.GetDefinition("AB01_Item").AddReference("refer_AB01_CD02_id", "AB01_CD02_id", "CD02_Group", "CD02_id", 0, "Group", "{Name}");
            return b;
        }
    }
}
