/*
 * Checks library classes against an in-memory DataSet instead of a database. ItemBinder builds a
 * fresh four-row AB01_Item table for every test, so a test's filters or edits never reach another.
 * The tests cover DObject and DObjectList through DatasetBinder: formatting, filtering, sorting,
 * parameter numbering in Where, key handling and data-binding descriptors. Two tests need no
 * binder: SecurityCrypt and the expression Parser.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using DynamicObjects;
using GlobalLib;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>Library jobs that need no database server.</summary>
    public class LibraryTests
    {
        /// <summary>An AB01_Item table in a DataSet, read through the library's DatasetBinder.</summary>
        internal static DatasetBinder ItemBinder()
        {
            DataSet ds = new DataSet("Test");
            DataTable t = ds.Tables.Add("AB01_Item");
            t.Columns.Add("AB01_id", typeof(int));
            t.Columns.Add("AB01_activity", typeof(int));
            t.Columns.Add("AB01_Title", typeof(string));
            t.Columns.Add("AB01_Count", typeof(int));
            t.Columns.Add("AB01_Price", typeof(double));
            // Row 4 is inactive; every expected list below lacks it because of the default filter.
            t.Rows.Add(1, 1, "Apple", 5, 12.5);
            t.Rows.Add(2, 1, "banana", 12, 3.0);
            t.Rows.Add(3, 1, "Cherry", 7, 1234567.891);
            t.Rows.Add(4, 0, "Date", 1, 2.0);
            // As the CMS sets up every binder (StormDBDataBinder): prefix "AB01_", active rows only.
            DatasetBinder binder = new DatasetBinder(ds);
            // 5 is the length of "AB01_", so a field can be named without its prefix, as with
            // "Title" for AB01_Title.
            binder.PrefixLength = 5;
            // The filter reaches the activity column through #PREFIX#. This is why every table the
            // tests add has its own prefix_activity column set to 1.
            binder.DefaultFilter = " (#PREFIX#activity=1) ";
            return binder;
        }

        [Fact]
        public void SecurityCrypt_EncryptsHashesAndMakesPasswords()
        {
            string secret = SecurityCrypt.EncryptText("Heslo123");
            Assert.NotEqual("Heslo123", secret);
            Assert.Equal("Heslo123", SecurityCrypt.DecryptText(secret));
            // CheckPassword compares against the encrypted value and is case-sensitive, as the
            // lowercase h shows.
            Assert.True(SecurityCrypt.CheckPassword(secret, "Heslo123"));
            Assert.False(SecurityCrypt.CheckPassword(secret, "heslo123"));
            Assert.Equal("ábc", SecurityCrypt.Decrypt(SecurityCrypt.Encrypt("ábc", "12345678"), "12345678"));
            // The expected digest is lowercase hex, so MD5 returns the hash in that form.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", SecurityCrypt.MD5("abc"));
            string pwd = SecurityCrypt.GetRandomPassword(10, true, true);
            Assert.Equal(10, pwd.Length);
            // The password is random, so every run checks again that it holds at least one digit
            // and one capital.
            Assert.Contains(pwd, char.IsDigit);
            Assert.Contains(pwd, char.IsUpper);
        }

        [Fact]
        public void DObjectToString_FormatsFieldsTextAndPrefix()
        {
            DObject o = ItemBinder().GetObject("AB01_Item", 3);
            Assert.Equal("Cherry x 7", o.ToString("{Title} x {AB01_Count}"));
            // {Count:0000} pads 7 to four digits, as a .NET numeric format would.
            Assert.Equal("[Cherry] 0007", o.ToString("[{Title,-1}] {Count:0000}"));
            // The Text form of 1234567.891 groups thousands with spaces. StartsWith leaves the
            // decimal part unchecked.
            Assert.StartsWith("AB01_ 1 234 567", o.ToString("{PREFIX} {Price.Text}"));
        }

        [Fact]
        public void Parser_EvaluatesExpressionsAndConditions()
        {
            Assert.Equal(7.0, Parser.ParseString("1+2*3"));
            Assert.Equal(9.0, Parser.ParseString("(1+2)^2"), 9);
            Assert.Equal(2.5, Parser.ParseString("5/2"));
            Assert.Equal(4.0, Parser.ParseString("SQRT(16)"));
            Assert.Equal(-3.0, Parser.ParseString("-3"));
            // Assert.Throws matches the exact type, so an incomplete expression must throw
            // System.Exception itself, not a subclass.
            Assert.Throws<Exception>(() => Parser.ParseString("1+"));
            Assert.True(Parser.ParseCondition("2*3>5"));
            Assert.True(Parser.ParseCondition("4<=4"));
            Assert.False(Parser.ParseCondition("1=2"));
            Assert.True(Parser.ParseCondition("1<>2"));
            Assert.True(Parser.ParseCondition("\"abc\"=\"abc\""));
        }

        [Fact]
        public void DObjectList_FiltersWithOperatorsGroupsAndSorts()
        {
            DObjectList list = ItemBinder()["AB01_Item"].Objects;
            // Four rows exist; Date (activity 0) is filtered out.
            Assert.Equal(3, list.Count); // the default filter hides the inactive row

            // Filters added one after another must all hold (no operator means AND).
            list.AddFilter("Count", DObjectSelectCompare.GreaterOrEqual, 5, false);
            list.AddFilter("Price", DObjectSelectCompare.Less, 100.0, false);
            list.ProcessList();
            // Count>=5 keeps Apple, banana and Cherry; Price<100 then drops Cherry (1234567.891).
            // The result stays in table order.
            Assert.Equal(new[] { "Apple", "banana" }, list.Select(o => o["Title"].AsString).ToArray());

            list = ItemBinder()["AB01_Item"].Objects;
            list.AddLikeFilter("Title", "b", false, false);
            list.AddOperator(DObjectSelectOperator.OR);
            list.BeginFilterGroup(true);
            list.AddLikeFilter("Title", "*e", false, false);
            list.EndFilterGroup();
            list.SortProperty = "Title";
            list.SortDirection = ListSortDirection.Descending;
            list.ProcessList();
            // Only the outcome is pinned: the OR with the group and the descending sort on Title
            // leave banana alone.
            Assert.Equal(new[] { "banana" }, list.Select(o => o["Title"].AsString).ToArray());

            // Like-filter operators on numeric fields compare numbers, not text.
            list = ItemBinder()["AB01_Item"].Objects;
            list.AddLikeFilter("Count", ">=7", false, false);
            list.AddLikeFilter("Price", "<>3", false, false);
            list.ProcessList();
            // Compared as text, "12" >= "7" would be false. As numbers, Count>=7 keeps banana (12)
            // and Cherry (7), and Price<>3 then drops banana (3.0).
            Assert.Equal(new[] { "Cherry" }, list.Select(o => o["Title"].AsString).ToArray());

            list = ItemBinder()["AB01_Item"].Objects;
            list.AddLikeFilter("Count", "==12", false, false);
            list.ProcessList();
            Assert.Equal("banana", list.Single()["Title"].AsString);

            list = ItemBinder()["AB01_Item"].Objects;
            list.Sort("Count", ListSortDirection.Descending);
            Assert.Equal(new[] { 12, 7, 5 }, list.Select(o => o["Count"].AsInt32).ToArray());
            // After the descending sort the order is banana (12), Cherry (7), Apple (5). Key 1
            // (Apple) is at index 2, hence 3.
            Assert.Equal(3, list.IndexOfKey(1) + 1);
            // 12+7+5 = 24; the inactive Date's count of 1 is not added.
            Assert.Equal(24.0, list.Sum("Count"));
            Assert.Equal("Cherry", list.Find(3)["Title"].AsString);
        }

        [Fact]
        public void DatasetBinder_SelectsWithElevenParameters()
        {
            // "@par1" must not damage "@par10", also over chained Where calls.
            string ids = "AB01_id IN ({0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10})";
            // {10} is 3. If putting in @par1 also altered "@par10", Cherry would be lost; ids 1
            // and 3 give Apple and Cherry, ordered by id.
            Assert.Equal(new[] { "Apple", "Cherry" }, ItemBinder()["AB01_Item"].Where(ids, 1, 30, 31, 32, 33, 34, 35, 36, 37, 38, 3).Order("AB01_id").Objects.Select(o => o["Title"].AsString).ToArray());
            // Id 1 is in the IN list, but the first Where's id>1 excludes it. Only banana (id 2)
            // meets both, so chained conditions combine.
            Assert.Equal(new[] { "banana" }, ItemBinder()["AB01_Item"].Where("AB01_id > {0}", 1).Where(ids, 30, 31, 32, 33, 34, 35, 36, 37, 38, 2, 1).Objects.Select(o => o["Title"].AsString).ToArray());
            Assert.Null(ItemBinder().GetDefinition("AB02_Missing")); // an object that the DataSet does not hold
        }

        [Fact]
        public void DatasetBinder_ReadsAStringKey_AKeyNotInTheFirstColumn_AndFiltersByDateNumberAndNull()
        {
            DatasetBinder binder = ItemBinder();
            DataTable codes = binder.DataSet.Tables.Add("AB02_Code");
            codes.Columns.Add("AB02_id", typeof(string));
            codes.Columns.Add("AB02_activity", typeof(int));
            codes.Rows.Add("CZ-1", 1);
            DataTable notes = binder.DataSet.Tables.Add("AB03_Note");
            notes.Columns.Add("AB03_Text", typeof(string));
            notes.Columns.Add("AB03_id", typeof(int));
            notes.Columns.Add("AB03_activity", typeof(int));
            notes.Columns.Add("AB03_Date", typeof(DateTime));
            notes.Rows.Add("first", 9, 1, new DateTime(2026, 12, 24));

            Assert.Equal("CZ-1", binder.GetObject("AB02_Code", "CZ-1").PrimaryKey);
            // The largest int key is 9 (AB03_Note). "CZ-1" is a string and not counted, so the new
            // note gets 10.
            Assert.Equal(10, binder.NewObject("AB03_Note").PrimaryKey);
            // Still 10: the object NewObject made is not counted among the tables' keys.
            Assert.Equal(10, binder.GetNewId()); // one more than the largest int key of the three tables

            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under cs-CZ, 12.5 prints as "12,5". The Where calls below must still match dates,
            // decimals and null, whatever the culture's text forms.
            CultureInfo.CurrentCulture = new CultureInfo("cs-CZ"); // as the site runs: a decimal comma, dates as 24.12.2026
            try
            {
                Assert.Single(binder["AB03_Note"].Where("AB03_Date={0}", new DateTime(2026, 12, 24)).Objects);
                Assert.Equal(new[] { "Apple" }, binder["AB01_Item"].Where("AB01_Price={0}", 12.5m).Objects.Select(o => o["Title"].AsString).ToArray());
                // A null parameter must not break the query. The OR on AB03_id=9 keeps the single
                // row either way.
                Assert.Single(binder["AB03_Note"].Where("AB03_Text={0} OR AB03_id=9", (object)null).Objects);
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void DObject_DescribesItsFieldsForDataBinding()
        {
            DObject o = ItemBinder().GetObject("AB01_Item", 1);
            // The fields appear as properties named with their full column names, and SetValue
            // writes through to the field.
            PropertyDescriptorCollection props = TypeDescriptor.GetProperties(o);
            PropertyDescriptor title = props.Find("AB01_Title", false);
            Assert.NotNull(title);
            Assert.Equal("Apple", title.GetValue(o));
            title.SetValue(o, "Pear");
            Assert.Equal("Pear", o["Title"].AsString);
            // Through its type description provider: reflected members, then the dynamic fields.
            props = TypeDescriptor.GetProperties(o, true);
            // PrimaryKey is a reflected member, while AB01_Title on the next line is a dynamic
            // field, so this call joins both kinds.
            Assert.NotNull(props.Find("PrimaryKey", false));
            Assert.Equal("Pear", props.Find("AB01_Title", false).GetValue(o));
        }
    }
}
