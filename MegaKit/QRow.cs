/*
 * Query results are held as rows of named values: QData is a list of QRow, and each QRow is a list
 * of QItem. Column lookup ignores case, and the string and int accessors return "" or 0 for
 * missing or empty values. Static helpers format SQL text and run it through db.conn. Load returns
 * an empty row instead of null, so callers test IsEmpty.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace MegaKit
{
    /// <summary>
    /// One value of a row: its column name, value and type name ("String", "Int32", "Double", "DBNull").
    /// </summary>
    public class QItem
    {
        public string Name { get; set; }

        public object Val { get; set; }

        public string Type { get; set; }

        public bool IsEmpty()
        {
            // Null, DBNull, and values whose invariant text is "" are empty. 0 and false are not.
            return Val == null || Val is DBNull || Convert.ToString(Val, CultureInfo.InvariantCulture) == "";
        }

        public void ConvertToInt()
        {
            Val = tt.ToInt(Convert.ToString(Val, CultureInfo.InvariantCulture));
            Type = "Int32";
        }
    }

    public class QRow : List<QItem>
    {
        public string Table { get; set; }

        public string this[string name]
        {
            get { return AsString(name); }
        }

        public QItem AsItem(string name)
        {
            // The first item whose name matches, ignoring case, or null when there is none.
            return Find(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public string AsString(string name)
        {
            QItem i = AsItem(name);
            // Invariant formatting keeps numbers culture-neutral: 1.5 gives "1.5" under every
            // locale.
            return i == null || i.IsEmpty() ? "" : Convert.ToString(i.Val, CultureInfo.InvariantCulture);
        }

        public int AsInt(string name)
        {
            QItem i = AsItem(name);
            if (i == null || i.IsEmpty()) return 0;
            // Strings go through tt.ToInt. Other values use Convert.ToInt32, which rounds a double
            // to the nearest even integer, so 2.5 gives 2.
            return i.Val is string s ? tt.ToInt(s) : Convert.ToInt32(i.Val, CultureInfo.InvariantCulture);
        }

        public bool IsEmpty()
        {
            return Count == 0;
        }

        public bool AsBool(string name)
        {
            // Any non-zero value is true; a missing or empty column is false.
            return AsInt(name) != 0;
        }

        public void Add(string name, object val, string type = null)
        {
            // Without a type, the name of the value's runtime type is recorded.
            Add(new QItem { Name = name, Val = val, Type = type ?? TypeOf(val) });
        }

        /// <summary>
        /// Changes the value; a missing item is added unless bOnlyExisting.
        /// </summary>
        public void Set(string name, object val, bool bOnlyExisting)
        {
            QItem i = AsItem(name);
            if (i == null)
            {
                if (!bOnlyExisting) Add(name, val);
                return;
            }
            i.Val = val;
            // The type name follows the new value, so a DBNull value gives "DBNull".
            i.Type = TypeOf(val);
        }

        /// <summary>
        /// Trims text values; empty ones become NULL unless bKeepEmpty.
        /// </summary>
        public void Norm(bool bKeepEmpty)
        {
            foreach (QItem i in this.Where(x => x.Val is string))
            {
                i.Val = ((string)i.Val).Trim();
                if (!bKeepEmpty && (string)i.Val == "")
                {
                    i.Val = null;
                    i.Type = "DBNull";
                }
            }
        }

        /// <summary>
        /// "COL=value, ..." with the values as SQL literals.
        /// </summary>
        public string ToUpdateClause()
        {
            // Values are written inline, not as parameters. Null gives NULL, strings go through
            // ToSql, and numbers use invariant text: 1.5 gives "1.5".
            return string.Join(", ", this.Select(x => $"{x.Name}={ToSqlValue(x.Val)}"));
        }

        /// <summary>
        /// Inserts the row into Table and keeps the new identity in idColumn.
        /// </summary>
        public int SaveWithID(string idColumn)
        {
            // Every column except the identity column, matched ignoring case, is inserted as @p0,
            // @p1 and so on, in row order. Table must be set.
            var items = FindAll(x => !string.Equals(x.Name, idColumn, StringComparison.OrdinalIgnoreCase));
            string sql = $"INSERT INTO {Table}({string.Join(", ", items.Select(x => x.Name))}) VALUES({string.Join(", ", items.Select((x, n) => "@p" + n))}) SELECT SCOPE_IDENTITY()";
            // Null values are sent as DBNull so the column receives NULL.
            var prms = items.Select((x, n) => new SqlParameter("@p" + n, x.Val ?? DBNull.Value)).ToArray();
            // The first column of the first row is the identity that SCOPE_IDENTITY returns, read
            // through its text form.
            int id = tt.ToInt(Convert.ToString(db.conn.Query(sql, prms)[0][0].Val, CultureInfo.InvariantCulture));
            // Stores the new id, adding the column when the row did not have it.
            Set(idColumn, id, false);
            return id;
        }

        private static string TypeOf(object val)
        {
            // The short type name of the value, such as "Int32" or "String".
            return val == null || val is DBNull ? "DBNull" : val.GetType().Name;
        }

        private static string ToSqlValue(object val)
        {
            if (val == null || val is DBNull) return "NULL";
            if (val is string s) return s.ToSql();
            return Convert.ToString(val, CultureInfo.InvariantCulture);
        }

        internal static string Fmt(string fmt, object[] args)
        {
            // Without arguments the text is kept as is, so literal braces survive; with arguments,
            // braces meant as text must be doubled.
            return args == null || args.Length == 0 ? fmt : string.Format(fmt, args);
        }

        public static int Exec(string fmt, params object[] args)
        {
            return db.conn.Exec(Fmt(fmt, args));
        }

        public static int GetInt(string fmt, params object[] args)
        {
            return db.conn.GetInt(Fmt(fmt, args));
        }

        public static string GetString(string fmt, params object[] args)
        {
            return db.conn.GetString(Fmt(fmt, args));
        }

        public static bool IsEmpty(string fmt, params object[] args)
        {
            return db.conn.IsEmpty(Fmt(fmt, args));
        }

        /// <summary>
        /// The first row, or an empty row.
        /// </summary>
        public static QRow Load(string sql, params SqlParameter[] prms)
        {
            QData d = db.conn.Query(sql, prms);
            // Rows after the first are dropped.
            return d.Count > 0 ? d[0] : new QRow();
        }
    }

    public class QData : List<QRow>
    {
        public static QData Load(string fmt, params object[] args)
        {
            // The formatted text runs with no parameters.
            return db.conn.Query(QRow.Fmt(fmt, args));
        }
    }
}
