using System;
using System.Data.SqlClient;

namespace MegaKit
{
    /// <summary>
    /// Opcodes of the queued jobs in table LTP.
    /// </summary>
    public enum LTP
    {
        RebuildDictByName = 1,
        RebuildAllDicts,
        DownloadDocs,
        CopyDocs,
        UploadDocs,
        GroupEdit,
        UpdateDocTable
    }

    /// <summary>
    /// The job queue: STATE 0 queued, 1 running, 2 done.
    /// </summary>
    public static class LTProc
    {
        public static QRow GetLTP()
        {
            return QRow.Load("SELECT TOP 1 * FROM LTP WHERE STATE = 0 ORDER BY ID");
        }

        public static void StartLTP(QRow row)
        {
            db.conn.ExecWithParam("UPDATE LTP SET STATE = 1, STARTDATE = @d WHERE ID = @id",
                new SqlParameter("@d", DateTime.Now.ToOADate()), new SqlParameter("@id", row.AsInt("ID")));
        }

        /// <summary>
        /// RPARAM keeps its value when rparam is null.
        /// </summary>
        public static void DoneLTP(QRow row, int res, string err = "", string rparam = null)
        {
            db.conn.ExecWithParam("UPDATE LTP SET STATE = 2, RES = @res, ERR = @err, RPARAM = ISNULL(@rparam, RPARAM), DONEDATE = @d WHERE ID = @id",
                new SqlParameter("@res", res), new SqlParameter("@err", err ?? ""), new SqlParameter("@rparam", (object)rparam ?? DBNull.Value),
                new SqlParameter("@d", DateTime.Now.ToOADate()), new SqlParameter("@id", row.AsInt("ID")));
        }

        /// <summary>
        /// Stores the RES and ERR that a procedure selected.
        /// </summary>
        public static void DoneLTP(QRow row, QRow result)
        {
            DoneLTP(row, result.AsInt("RES"), result["ERR"]);
        }
    }

    /// <summary>
    /// One row of the export, import and copy statistics.
    /// </summary>
    public class MarcStat
    {
        public int OpCode { get; set; }

        public string str1 { get; set; }

        public int int1 { get; set; }

        public int int2 { get; set; }

        public int int3 { get; set; }

        public void Logout(string user)
        {
            db.conn.ExecWithParam("INSERT INTO MARCSTAT(USERNAME, OPCODE, DATESTAT, STR1, INT1, INT2, INT3) VALUES(@u, @op, @d, @s, @i1, @i2, @i3)",
                new SqlParameter("@u", user ?? ""), new SqlParameter("@op", OpCode), new SqlParameter("@d", DateTime.Today.ToOADate()),
                new SqlParameter("@s", str1 ?? ""), new SqlParameter("@i1", int1), new SqlParameter("@i2", int2), new SqlParameter("@i3", int3));
        }
    }
}
