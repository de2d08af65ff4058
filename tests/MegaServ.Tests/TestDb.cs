/*
 * Gives each test its own database on a TDS server started in the test process, registers it with
 * a new AppData as the service would, and offers helpers to run passes, run SQL through the shared
 * db connection, save MARC records and queue LTP jobs. AppData.App and db.conn are static and
 * shared, so the assembly attribute turns off parallel tests and each helper calls Use first to
 * point the connection at its own database.
 */
using System;
using System.IO;
using System.Text;
using MegaKit;
using SqlServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MegaServ.Tests
{
    /// <summary>
    /// One new database on the in-process SQL Server stand-in, joined to AppData as Program joins it.
    /// </summary>
    public class TestDb
    {
        /// <summary>
        /// One server serves all instances; its Port is read back when connection strings are
        /// built.
        /// </summary>
        static readonly TdsServer Server = TdsServer.Start(0);

        public AppData App { get; }
        public AppDataBase Adb { get; }
        public string Name { get; }

        public TestDb(string format = "marc21", params string[] tasks)
        {
            // Registers the code-page encodings, such as 866, which tests use to write upload
            // files.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The name also serves as the temp folder name, keeping files of different tests
            // apart.
            Name = "T" + Guid.NewGuid().ToString("N");
            App = new AppData();
            // The newest TestDb becomes the AppData that the service code sees.
            AppData.App = App;
            App.Path = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Name)).FullName;
            Adb = new AppDataBase { Name = Name, MarcFormat = format, ConnectionString = ConnectionString(Name) };
            foreach (string t in tasks)
            {
                // Tasks are given as "Name" or "Name:Option", for example "DictSupport:web".
                Adb.aTask.Add(new ServTask { Name = t.Div1(":", false, false), Option = t.Div2(":", false, false) });
            }
            App.adb.Add(Adb);
            // Runs passes until they are quiet, which creates the database before the test touches
            // it.
            RunAll();
        }

        public static string ConnectionString(string name)
        {
            return $"Data Source=127.0.0.1,{Server.Port};Initial Catalog={name};User ID=sa;Password=x;Encrypt=False";
        }

        /// <summary>
        /// As Program does: passes until one changes nothing; returns how many there were.
        /// </summary>
        public int RunAll()
        {
            // Counts every pass, including the last quiet one: true then false gives 2.
            int n = 1;
            while (App.Run()) n++;
            return n;
        }

        /// <summary>
        /// Points the shared connection at this database.
        /// </summary>
        public db Use()
        {
            db.conn.SetConnectionString(Adb.ConnectionString);
            return db.conn;
        }

        public int Exec(string sql) => Use().Exec(sql);

        public int Int(string sql) => Use().GetInt(sql);

        public string Str(string sql) => Use().GetString(sql);

        public int AddDoc(string item)
        {
            // SaveRec writes through the shared connection and sets DocId on the record.
            Use();
            var rec = new MarcRecord(item);
            rec.SaveRec();
            return rec.DocId;
        }

        /// <summary>
        /// Queues a job with a work table of the given documents, as the queueing programs do.
        /// </summary>
        public int Queue(LTP op, string tparam = "", int docId = 0, int iparam = 0, string name = null, params int[] docs)
        {
            // Jobs that take a name get no work table; otherwise a table "tmpw…" is created
            // holding the given document ids.
            if (name == null)
            {
                name = "tmpw" + Guid.NewGuid().ToString("N");
                Exec($"CREATE TABLE {name} (ID int IDENTITY(1,1), DOC_ID int)");
                foreach (int d in docs) Exec($"INSERT INTO {name}(DOC_ID) VALUES({d})");
            }
            // The job goes in with STATE 0, STAFF_ID 1, and string parameters quoted by ToSql; its
            // id is then read as the newest LTP row.
            Exec($"INSERT INTO LTP(OPCODE, NAME, DOC_ID, STAFF_ID, IPARAM, TPARAM, STATE) VALUES({(int)op}, {name.ToSql()}, {docId}, 1, {iparam}, {tparam.ToSql()}, 0)");
            return Int("SELECT TOP 1 ID FROM LTP ORDER BY ID DESC");
        }

        public QRow Row(string sql)
        {
            Use();
            return QRow.Load(sql);
        }

        public static string Doc(string rt, params string[] fields)
        {
            // Builds a 24-character leader from a two-letter type such as "am" and appends each
            // field after a field terminator, with "$" turned into the subfield delimiter.
            return "00000n" + rt + "  2200000   4500" + string.Concat(Array.ConvertAll(fields, f => "\u001e" + f.Replace('$', '\u001f')));
        }
    }
}
