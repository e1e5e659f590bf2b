using System;
using System.Data.SqlClient;
using DynamicObjects;

namespace StormCMS
{
	public class DataHelper
	{
		public static object GetSqlData(string sql)
		{
			return GetSqlData(sql, 0, 0);
		}

		/// <summary>
		/// Execute SQL and returns first column value in first row
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		public static object GetSqlData(string sql, int row, int col, params object[] pars )
		{
			// row and col are zero-based; out of range returns null instead of throwing.
			System.Data.DataTable dt = StormCMSSystem.Binder.GetRawSql(sql, pars);
			if (dt.Rows.Count > row && dt.Columns.Count > col)
			{
				return dt.Rows[row][col];
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Nacte zalohu db do zvolene db na serveru
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="dbname"></param>
		/// <param name="connectionstring"></param>
		public static void RestoreDatabase(string filename, string dbname, string connectionstring)
		{
			//pripojeni k serveru.
			SqlConnection myConn = new SqlConnection(connectionstring);
			myConn.Open();
			// Closing brackets are doubled so the name can sit inside [ ]; quotes are doubled for
			// string literals.
			string dbIdentifier = dbname.Replace("]", "]]");
			string fileLiteral = filename.Replace("'", "''");
			//je databaze, do ktere se nahrava backup, vytvorena?
			SqlCommand countCmd = new SqlCommand("select count(name) from MASTER.DBO.SYSDATABASES where name=@name", myConn);
			countCmd.Parameters.AddWithValue("@name", dbname);
			Int32 count = (int)countCmd.ExecuteScalar();
			//pokud databaze neni, je vytvorena
			if (count == 0)
			{ new SqlCommand("CREATE DATABASE [" + dbIdentifier + "]", myConn).ExecuteNonQuery(); }
			//cesta k mdf souboru
			SqlCommand fileCmd = new SqlCommand("select filename from MASTER.DBO.SYSDATABASES where name=@name", myConn);
			fileCmd.Parameters.AddWithValue("@name", dbname);
			String mdf = fileCmd.ExecuteScalar().ToString();
			// The log file path is derived from the data file path, e.g. "x.mdf" becomes
			// "x_log.ldf".
			string ldf = mdf.ToLower().Replace(".mdf", "_log.ldf");
			string logicalFileName = dbname;
			string logicalFileNameLog = dbname + "_log";

			//server neumi nacist jmena v zalohe, kterou se chystame nacitat, proto ziskame predem pruchodem pres soubor
			SqlDataReader fileList = new SqlCommand("RESTORE FILELISTONLY FROM  DISK = '" + fileLiteral + "'", myConn).ExecuteReader();
			while (fileList.Read())
			{
				if (fileList["Type"].ToString() == "D")
				{
					logicalFileName = fileList["LogicalName"].ToString();
				}
				if (fileList["Type"].ToString() == "L")
				{
					logicalFileNameLog = fileList["LogicalName"].ToString();
				}
			}
			fileList.Close();
			// Single-user mode with immediate rollback disconnects other sessions before the
			// restore replaces the database.
			String T_SQL = @"USE [master]
                            ALTER DATABASE [" + dbIdentifier + @"] SET  SINGLE_USER WITH ROLLBACK IMMEDIATE
                            ALTER DATABASE [" + dbIdentifier + @"] SET  SINGLE_USER
                            USE [master]
                            RESTORE DATABASE [" + dbIdentifier + @"] FROM DISK = '" + fileLiteral + @"' WITH  FILE = 1,  MOVE '" + logicalFileName.Replace("'", "''") + @"' TO '" + mdf.Replace("'", "''") + @"',MOVE '" + logicalFileNameLog.Replace("'", "''") + @"' TO '" + ldf.Replace("'", "''") + @"',NOUNLOAD, REPLACE,  STATS = 10
                            ALTER DATABASE [" + dbIdentifier + @"] SET  MULTI_USER";
            SqlCommand cmd = new SqlCommand(T_SQL, myConn);
            // Timeout of 600 seconds allows for large backups.
            cmd.CommandTimeout = 600;
            cmd.ExecuteNonQuery();
			myConn.Close();
		}
	}
}
