/*
 * Opens a new SQLite connection for each statement, on a connection string fixed at construction,
 * and reports success as 0 and a SqliteException as -1. Any other exception reaches the caller.
 * Before running, every statement passes through ToSqlite, so Access-style table definitions also
 * work in SQLite.
 */
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace LORECaBL
{
    /// <summary>
    /// 数据库访问 (SQLite)
    /// </summary>
    public class DataAccesscs
    {
        /// <summary>
        /// 数据库文件，在程序集旁边
        /// </summary>
        public static string DataPath = Path.Combine(Path.GetDirectoryName(typeof(DataAccesscs).Assembly.Location), "TMT.db");

        private readonly string connectionString;

        public DataAccesscs(string path)
        {
            // The path is not checked here; a bad path shows up only as -1 from the first query or
            // update.
            connectionString = "Data Source=" + path;
        }

        /// <summary>
        /// 查询，结果放入新的 DataTable
        /// </summary>
        /// <returns>成功：0；失败：-1</returns>
        public int QueryInfo(string sql, ref DataTable dt)
        {
            // The caller's table is always replaced, even on failure. After a failed query it
            // holds whatever rows loaded before the error.
            dt = new DataTable();
            try
            {
                // The connection is disposed after each call, although SQLite pooling can keep the
                // file open; LibraryTests clears the pools before deleting it.
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                using (SqliteCommand cmd = new SqliteCommand(ToSqlite(sql), conn))
                {
                    conn.Open();
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                        dt.Load(reader);
                }
                return 0;
            }
            catch (SqliteException)
            {
                return -1;
            }
        }

        /// <summary>
        /// 执行更新语句
        /// </summary>
        /// <returns>成功：0；失败：-1</returns>
        public int UpdateData(string sql)
        {
            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                using (SqliteCommand cmd = new SqliteCommand(ToSqlite(sql), conn))
                {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                return 0;
            }
            catch (SqliteException)
            {
                return -1;
            }
        }

        // Access's AUTOINCREMENT(seed,step) column type is not SQLite's; the rest of the SQL stays.
        private static string ToSqlite(string sql)
        {
            // For example, "ID AUTOINCREMENT(1, 1)" becomes "ID INTEGER PRIMARY KEY
            // AUTOINCREMENT", whatever the case or spacing; the seed and step values are dropped.
            return Regex.Replace(sql, @"AUTOINCREMENT\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
        }
    }
}
