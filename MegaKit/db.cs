/*
 * A db holds one SqlConnection, opened when first needed and reopened after it closes or breaks.
 * The static conn asks the GetDbConn delegate for the current instance on every access, so the
 * delegate must be assigned before any query runs. Commands use CmdTimeOut. Scalar helpers map no
 * row or NULL to "" or 0, and Query copies every row into QData. MARC21 caches the catalogue
 * format until ResetFormat.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MegaKit
{
    /// <summary>
    /// The connection to the current database.
    /// </summary>
    public class db
    {
        public delegate db GetDbFunc();

        public static GetDbFunc GetDbConn;

        public static db conn
        {
            // Each access calls the delegate again; with no delegate assigned, invoking it throws
            // NullReferenceException.
            get { return GetDbConn(); }
        }

        private string connectionString;
        private SqlConnection connection;

        public int CmdTimeOut { get; set; } = 30;

        /// <summary>
        /// Null means the format has not been read since creation or the last ResetFormat.
        /// </summary>
        private bool? marc21;

        /// <summary>
        /// True unless DBRES MarcFormat says rusmarc, and while DBRES is not there yet; read once after ResetFormat.
        /// </summary>
        public bool MARC21
        {
            get
            {
                // The OBJECT_ID guard makes the query return no row when DBRES is missing, giving
                // "". Any value other than rusmarc, including none, yields true.
                if (marc21 == null) marc21 = !tt.Equ(GetString("IF OBJECT_ID(N'DBRES', N'U') IS NOT NULL SELECT TRES FROM DBRES WHERE NAME = N'MarcFormat'"), "rusmarc");
                return marc21.Value;
            }
        }

        public void SetConnectionString(string s)
        {
            // The same string keeps the current connection. A new one disposes it, and the next
            // Connection access creates a new one.
            if (s == connectionString) return;
            connection?.Dispose();
            connection = null;
            connectionString = s;
        }

        /// <summary>
        /// Opened when first needed.
        /// </summary>
        public SqlConnection Connection
        {
            get
            {
                if (connection == null) connection = new SqlConnection(connectionString);
                // A broken connection cannot be reopened directly, so it is closed first and then
                // opened like any closed one.
                if (connection.State == ConnectionState.Broken) connection.Close();
                if (connection.State == ConnectionState.Closed) connection.Open();
                return connection;
            }
        }

        public void ResetFormat()
        {
            // The next MARC21 read queries DBRES again.
            marc21 = null;
        }

        private SqlCommand Command(string sql, SqlParameter[] prms)
        {
            var cmd = new SqlCommand(sql, Connection) { CommandTimeout = CmdTimeOut };
            if (prms != null) cmd.Parameters.AddRange(prms);
            return cmd;
        }

        private object Scalar(string sql)
        {
            using (var cmd = Command(sql, null))
            {
                object v = cmd.ExecuteScalar();
                // ExecuteScalar reads the first column of the first row and gives null with no
                // rows. Mapping DBNull to null treats a NULL value the same way.
                return v is DBNull ? null : v;
            }
        }

        public string GetString(string sql)
        {
            // Both no row and NULL give "".
            return Convert.ToString(Scalar(sql), CultureInfo.InvariantCulture) ?? "";
        }

        public int GetInt(string sql)
        {
            object v = Scalar(sql);
            // Both no row and NULL give 0.
            return v == null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        public List<int> GetIntList(string sql)
        {
            // One value per row, taken from its first column.
            return Query(sql).ConvertAll(x => x.Count == 0 ? 0 : tt.ToInt(Convert.ToString(x[0].Val, CultureInfo.InvariantCulture)));
        }

        public bool IsEmpty(string sql)
        {
            // Reads all rows just to test whether any exist.
            return Query(sql).Count == 0;
        }

        /// <summary>
        /// All rows of the first result set.
        /// </summary>
        public QData Query(string sql, params SqlParameter[] prms)
        {
            var data = new QData();
            using (var cmd = Command(sql, prms))
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                {
                    var row = new QRow();
                    for (int i = 0; i < rd.FieldCount; i++)
                    {
                        // NULL becomes null, so the item's type is "DBNull". Duplicate column
                        // names are all kept, but AsItem finds only the first.
                        row.Add(rd.GetName(i), rd.IsDBNull(i) ? null : rd.GetValue(i));
                    }
                    data.Add(row);
                }
            }
            return data;
        }

        public int Exec(string sql)
        {
            return ExecWithParam(sql);
        }

        public int ExecWithParam(string sql, params SqlParameter[] prms)
        {
            using (var cmd = Command(sql, prms))
            {
                // Returns the number of rows affected.
                return cmd.ExecuteNonQuery();
            }
        }

        public List<string> GetTableColumns(string table)
        {
            var list = new List<string>();
            // TOP 0 returns the column list without reading any rows.
            using (var cmd = Command($"SELECT TOP 0 * FROM {table}", null))
            using (var rd = cmd.ExecuteReader())
            {
                for (int i = 0; i < rd.FieldCount; i++) list.Add(rd.GetName(i));
            }
            return list;
        }

        /// <summary>
        /// Runs the batches between lines that read GO; a failure goes to tt.ErrOut and gives false.
        /// </summary>
        public bool ExecScript(string script)
        {
            // Splits at lines holding only GO, in any case, with optional spaces: "A\nGO\nB" runs
            // "A" and then "B".
            foreach (string batch in Regex.Split(script ?? "", @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (tt.IsOff(batch)) continue;
                try
                {
                    Exec(batch);
                }
                catch (Exception ex)
                {
                    tt.ErrOut(ex.Message, "ExecScript");
                    // Stops at the first failing batch; the batches already run stay applied.
                    return false;
                }
            }
            return true;
        }
    }
}
