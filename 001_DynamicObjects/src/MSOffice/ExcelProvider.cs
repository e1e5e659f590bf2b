/*
 * Reads worksheets of an .xlsx workbook through the ACE OLE DB provider. The constructor fixes the
 * connection string, and SelectSheet loads a whole sheet into memory. RowsCount and the indexer
 * then read from that loaded table until the next SelectSheet call replaces it.
 */
using System;

namespace DynamicObjects.MSOffice
{
    public class ExcelProvider
    {
        private string connectionString = "";
        private System.Data.DataTable selectedData = null;

        public ExcelProvider(string path)
        {
            switch (System.IO.Path.GetExtension(path).ToLower())
            {
                case ".xlsx":
                    // HDR=NO makes the first sheet row ordinary data, so columns carry generated
                    // names of the form F<n>, which the indexer relies on.
                    connectionString = string.Format(@"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0};Extended Properties=""Excel 12.0 Xml;HDR=NO;IMEX=1""", path);
                    break;
                default:
                    throw new NotImplementedException(string.Format("Version of excel file '{0}' is not implemented.", path));
            }
        }

        public void SelectSheet(string name)
        {
            using (System.Data.OleDb.OleDbConnection con = new System.Data.OleDb.OleDbConnection(connectionString))
            {
                con.Open();

                selectedData = new System.Data.DataTable();
                // Closing brackets are doubled so the sheet name stays inside the [ ] quoting.
                string sheet = (name ?? "").Replace("]", "]]");
                System.Data.OleDb.OleDbDataAdapter adapter = new System.Data.OleDb.OleDbDataAdapter(string.Format(@"select * from [{0}]", sheet), con);
                adapter.Fill(selectedData);
            }
        }

        public int RowsCount
        {
            get
            {
                if (selectedData != null)
                    return selectedData.Rows.Count;
                return 0;
            }
        }

        /// <summary>
        /// Rows are 1-based, so row 1 reads Rows[0]. A row past RowsCount, or no selected sheet,
        /// gives null.
        /// </summary>
        public object this[string col, int row]
        {
            get
            {
                if (selectedData == null ||
                    selectedData.Rows.Count < row)
                    return null;
                else
                {
                    if (!selectedData.Columns.Contains(col))
                    {
                        // A column name that is not found is read as spreadsheet letters: "C"
                        // gives 3 and column F3, and "AB" gives 1*26+2 = 28 and F28. If that
                        // column is also missing, the result is null.
                        int c = 0;
                        foreach (char ch in col.ToUpper().ToCharArray())
                        {
                            c = c * 26;
                            c = c + (int)ch - 64;
                        }

                        col = string.Format("F{0}", c);

                        if (!selectedData.Columns.Contains(col))
                            return null;
                    }

                    return selectedData.Rows[row - 1][col];
                }
            }
        }
    }
}
