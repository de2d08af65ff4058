/*
 * Queues long-running jobs in LTP through TestDb.Queue and checks their results after the passes:
 * dictionary rebuilds, download to ISO files and upload into another database, copying between
 * databases, group edits, DOCREF refresh and unknown opcodes. A failed job is left with RES -1 and
 * a message in ERR. Several tests use two TestDb instances; since Use repoints the one shared
 * connection, tests call Use on the right database before reading through MarcRecord.Load.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using MegaKit;
using Xunit;

namespace MegaServ.Tests
{
    public class QueueTests
    {
        /// <summary>
        /// Book carries local field 950 and holdings field 993, which the upload later turns into
        /// an INV row instead of keeping it in the record.
        /// </summary>
        static readonly string Book = TestDb.Doc("am", "001b1", "1001 $aЧехов, Антон", "24510$aЧайка", "650 0$aDrama",
            "950  $aлокальное", "993  $c12$fMAIN$m2$n44000$oI");

        [Fact]
        public void RebuildDictByNameCountsTermsAndRejectsUnknownName()
        {
            var t = new TestDb();
            t.AddDoc(Book);
            t.AddDoc(TestDb.Doc("am", "1001 $aGorky"));
            // Jobs given a name get no work table; RES of the good one is the number of AUTHOR
            // terms, two here.
            int ok = t.Queue(LTP.RebuildDictByName, name: "AUTHOR"), bad = t.Queue(LTP.RebuildDictByName, name: "NOPE");
            t.RunAll();
            Assert.Equal(2, t.Row($"SELECT RES FROM LTP WHERE ID = {ok} AND STATE = 2").AsInt("RES"));
            Assert.Equal(1, t.Int("SELECT CNT FROM IDX WHERE DICT = N'AUTHOR' AND TERM = N'Gorky'"));
            var r = t.Row($"SELECT * FROM LTP WHERE ID = {bad}");
            Assert.Equal(-1, r.AsInt("RES"));
            Assert.Contains("NOPE", r["ERR"]);
        }

        [Fact]
        public void RebuildAllDictsFillsEveryDictionaryAndAll()
        {
            var t = new TestDb();
            t.AddDoc(Book);
            int job = t.Queue(LTP.RebuildAllDicts, name: "");
            t.RunAll();
            Assert.Equal(6, t.Row($"SELECT RES FROM LTP WHERE ID = {job}").AsInt("RES"));
            Assert.Equal(3, t.Int("SELECT COUNT(*) FROM IDX WHERE DICT = N'ALL' AND CNT = 1"));

            var r = new TestDb("rusmarc");
            // In RUSMARC, field 100 holds coded data, not an author, so no term starting with 2019
            // may appear and the author comes from 700.
            r.AddDoc(TestDb.Doc("am", "100  $a20190101d2019    u  y0rusy50      ca", "2001 $aЧайка", "700 1$aЧехов"));
            r.Queue(LTP.RebuildAllDicts, name: "");
            r.RunAll();
            Assert.Equal(new[] { "Чехов" }, r.Use().Query("SELECT TERM FROM IDX WHERE DICT = N'AUTHOR'").ConvertAll(x => x["TERM"]));
            Assert.Equal(0, r.Int("SELECT COUNT(*) FROM IDX WHERE TERM LIKE N'2019%'"));
        }

        [Fact]
        public void DownloadedFileIsUploadedIntoAnotherDatabase()
        {
            var target = new TestDb();
            // The target needs sigla MAIN and the ParityMarcInv setting, which maps 993 subfield c
            // to INV column T990t.
            target.Exec("INSERT INTO SIGLAS(SHORTNAME) VALUES(N'MAIN') INSERT INTO PROP(STAFF_ID, NAME, VAL) VALUES(0, N'MarcFormat.ParityMarcInv', N'cT990t,fT090f')");
            var t = new TestDb();
            // Writing "d" at leader position 5 marks the second record as deleted.
            int id = t.AddDoc(Book), deleted = t.AddDoc(TestDb.Doc("am", "24510$aGone").Remove(5, 1).Insert(5, "d"));
            // MARCSTAT opcode 908 records the two TPARAM numbers in INT2 and INT3 with the
            // document count in INT1: two for "1,1", one for "2,0".
            int utf8 = t.Queue(LTP.DownloadDocs, "2,0", docs: new[] { id }), ansi = t.Queue(LTP.DownloadDocs, "1,1", docs: new[] { id, deleted });
            t.RunAll();
            // A successful download leaves the path of its file in RPARAM.
            string file = t.Row($"SELECT RPARAM FROM LTP WHERE ID = {ansi} AND RES = 0")["RPARAM"];
            Assert.Equal(2, t.Int("SELECT INT1 FROM MARCSTAT WHERE OPCODE = 908 AND INT2 = 1 AND INT3 = 1"));
            Assert.Equal(1, t.Int("SELECT INT1 FROM MARCSTAT WHERE OPCODE = 908 AND INT2 = 2 AND INT3 = 0"));

            int up = target.Queue(LTP.UploadDocs, iparam: 1, name: file);
            int up8 = target.Queue(LTP.UploadDocs, iparam: 2, name: t.Row($"SELECT RPARAM FROM LTP WHERE ID = {utf8}")["RPARAM"]);
            target.RunAll();
            Assert.Equal("1", target.Row($"SELECT RPARAM FROM LTP WHERE ID = {up}")["RPARAM"]);
            target.Use();
            // Uploaded records are numbered 1 and 2 in the order the jobs ran: the "1,1" file
            // keeps 950, the "2,0" file does not.
            var a = MarcRecord.Load(1);
            var b = MarcRecord.Load(2);
            Assert.Equal("Чайка", a.GetSubTag("245a"));
            Assert.Equal("локальное", a.GetSubTag("950a"));
            Assert.Empty(a.GetTags("993"));
            Assert.Equal("Чехов, Антон", b.GetSubTag("100a"));
            Assert.Empty(b.GetTags("950"));
            var inv = target.Row("SELECT * FROM INV");
            // The 993 subfields become one INV row: sigla id, T990t, registration date, mode and
            // count.
            Assert.Equal(new[] { "1", "12", "44000", "I", "2" }, new[] { inv["SIGLA_ID"], inv["T990t"], inv["REGDATE"], inv["INVMODE"], inv["CNT"] });
            Assert.Equal(1, target.Int("SELECT COUNT(*) FROM INV"));
            Assert.Equal(2, target.Int("SELECT COUNT(*) FROM MARCSTAT WHERE OPCODE = 907 AND INT1 = 1"));
        }

        [Fact]
        public void DownloadConvertsToTheOtherFormatInUtf16()
        {
            var t = new TestDb();
            int id = t.AddDoc(Book);
            // With DOC_ID 1 and TPARAM "3,0" the file is written in UTF-16 and the record
            // converted, so the MARC21 title and author are read back from RUSMARC 200a and 700a.
            int job = t.Queue(LTP.DownloadDocs, "3,0", docId: 1, docs: id);
            t.RunAll();
            var rec = new MarcRecord(MarcRecord.MarcToDocItem(File.ReadAllText(t.Row($"SELECT RPARAM FROM LTP WHERE ID = {job}")["RPARAM"], Encoding.Unicode)));
            Assert.Equal("Чайка", rec.GetSubTag("200a"));
            Assert.Equal("Чехов, Антон", rec.GetSubTag("700a"));
        }

        [Fact]
        public void UploadConvertsFrom866AndRejectsWrongLeader()
        {
            var t = new TestDb();
            string good = Path.Combine(t.App.Path, "r.iso"), bad = Path.Combine(t.App.Path, "bad.iso");
            t.Use();
            string iso = new MarcRecord(TestDb.Doc("am", "2001 $aВишнёвый сад", "700 1$aЧехов")).DocToMarc(true);
            // The good file is in code page 866, which IPARAM 4 reads; DOC_ID 1 converts it from
            // RUSMARC to MARC21, turning 200a into 245a and 700 into 100.
            File.WriteAllBytes(good, Encoding.GetEncoding(866).GetBytes(iso));
            // A leader starting with "xxxxx" has no numeric length, so this upload fails with the
            // leader message.
            File.WriteAllText(bad, "xxxxxnam", Encoding.Unicode);
            int ok = t.Queue(LTP.UploadDocs, docId: 1, iparam: 4, name: good), err = t.Queue(LTP.UploadDocs, iparam: 3, name: bad);
            t.RunAll();
            t.Use();
            Assert.Equal("Вишнёвый сад", MarcRecord.Load(1).GetSubTag("245a"));
            Assert.Equal("Чехов", MarcRecord.Load(1).GetSubTag("100a"));
            var r = t.Row($"SELECT * FROM LTP WHERE ID = {err}");
            Assert.Equal(-1, r.AsInt("RES"));
            Assert.Equal("Wrong MARC Format. Wrong Leader", r["ERR"]);
        }

        [Fact]
        public void CopyDocsRenumbersAndCopiesHoldingsOrFailsForMissingDatabase()
        {
            var target = new TestDb();
            var t = new TestDb();
            int id = t.AddDoc(Book);
            t.Exec($"INSERT INTO INV(DOC_ID, T990t) VALUES({id}, N'inv1') INSERT INTO STAFF(LOGIN) VALUES(N'anna')");
            // With DOC_ID 3 the copy gets a new 001, keeps the old one in 003 and takes INV rows
            // along; the plain copy keeps 001 as it was.
            int full = t.Queue(LTP.CopyDocs, target.Name, docId: 3, docs: id), plain = t.Queue(LTP.CopyDocs, target.Name, docs: id);
            int bad = t.Queue(LTP.CopyDocs, "Missing", docs: id);
            t.RunAll();
            Assert.Equal(0, t.Row($"SELECT RES FROM LTP WHERE ID = {full}").AsInt("RES"));
            Assert.Contains("Missing", t.Row($"SELECT ERR FROM LTP WHERE ID = {bad} AND RES = -1")["ERR"]);
            // The source logs each successful copy under opcode 905 with the job's staff login and
            // the target name.
            Assert.Equal(2, t.Int($"SELECT COUNT(*) FROM MARCSTAT WHERE OPCODE = 905 AND USERNAME = N'anna' AND STR1 = N'{target.Name}'"));
            target.Use();
            var copy = MarcRecord.Load(1);
            Assert.NotEqual("b1", copy.GetSubTag("0010"));
            Assert.Equal("b1", copy.GetSubTag("0030"));
            Assert.Equal("b1", MarcRecord.Load(2).GetSubTag("0010"));
            // Two copies were saved, so the target's document counter stands at 3.
            Assert.Equal(3, target.Int("SELECT IRES FROM DBRES WHERE NAME = N'DOC_ID'"));
            Assert.Equal("1", target.Str("SELECT DOC_ID FROM INV WHERE T990t = N'inv1'"));
            Assert.Equal(1, target.Int("SELECT COUNT(*) FROM INV"));
            Assert.Equal(1, target.Int($"SELECT COUNT(*) FROM MARCSTAT WHERE OPCODE = 906 AND STR1 = N'{t.Name}' AND INT2 = 1 AND INT3 = 1"));
        }

        [Fact]
        public async Task GroupEditRunsEachCommandAndSavesOnlyChangedRecords()
        {
            var t = new TestDb();
            int a = t.AddDoc(TestDb.Doc("am", "001a1", "24510$a  Title  $bsub", "500  $anote", "650 0$aOld one$aOld two", "7001 $aAuthor"));
            int b = t.AddDoc(TestDb.Doc("am", "24500$aOther"));
            // Each command is a name followed by its arguments, one per line; every job applies it
            // to both documents in queue order.
            foreach (string cmd in new[] { "SetSubTag\n245c\nby me", "Replace\n650a\nOld\nNew", "AddToBegin\n500a\n[", "AddToEnd\n500a\n]",
                "AddSubtag\n500b\nextra", "DelSubtag\n245b", "Trim\n245a", "TagTag\n650a\n651a", "TagTag\n651a\n651a", "RenameTag\n500\n590",
                "CopyTag\n590\n591", "SetBLRT\nt\n0", "Tag001", "ReplaceInd\n245\n2\n4" })
            {
                // Lines must be separated by CRLF in TPARAM.
                t.Queue(LTP.GroupEdit, cmd.Replace("\n", "\r\n"), docs: new[] { a, b });
            }
            // Bounds the run at one minute so a job that never ends fails the test instead of
            // blocking it.
            await Task.Run(() => t.RunAll()).WaitAsync(TimeSpan.FromMinutes(1));
            // After REFRESH is reset, only a record that DelTag actually changes (a, which has a
            // 700) is flagged again, as the final check shows with "1 0".
            t.Exec("UPDATE DOCREF SET REFRESH = 0");
            t.Queue(LTP.GroupEdit, "DelTag\r\n700", docs: new[] { a, b });
            t.RunAll();
            t.Use();
            var r = MarcRecord.Load(a);
            // Trim removed the padding, and ReplaceInd set the second indicator from 0 to 4,
            // giving "14".
            Assert.Equal(new[] { "Title", "by me", "14" }, new[] { r.GetSubTag("245a"), r.GetSubTag("245c"), r.GetTags("245")[0].Inds });
            Assert.Equal("", r.GetSubTag("245b"));
            // Replace changed "Old" in both 650a values, and TagTag then moved them to 651a,
            // leaving no 650.
            Assert.Equal(new[] { "New one", "New two" }, r.GetAllSubTags("651a"));
            Assert.Empty(r.GetTags("650"));
            Assert.Empty(r.GetTags("500"));
            // RenameTag turned 500 with its wrapped note into 590, and CopyTag copied that into
            // 591.
            Assert.Equal(new[] { "[note]", "extra", "[note]" }, new[] { r.GetSubTag("590a"), r.GetSubTag("590b"), r.GetSubTag("591a") });
            // Tag001 keeps an existing 001 and gives one to b, which had none.
            Assert.Equal(new[] { "t", "m", "a1" }, new[] { r.RecType, r.BibLevel, r.GetSubTag("0010") });
            Assert.Empty(r.GetTags("700"));
            Assert.NotEqual("", MarcRecord.Load(b).GetSubTag("0010"));
            Assert.Equal("1 0", string.Join(" ", t.Use().GetIntList("SELECT REFRESH FROM DOCREF ORDER BY DOC_ID")));
        }

        [Fact]
        public void UpdateDocTableRefreshesEveryRowAndUnknownOpcodeFails()
        {
            var t = new TestDb();
            int id = t.AddDoc(Book);
            // 99 is no known opcode, so that job fails with a fixed message while the refresh job
            // ends with STATE 2.
            int job = t.Queue(LTP.UpdateDocTable, name: ""), unknown = t.Queue((LTP)99, name: "");
            t.RunAll();
            Assert.Equal("Чайка", t.Str($"SELECT TITLE FROM DOCREF WHERE DOC_ID = {id} AND REFRESH = 0"));
            Assert.Equal(2, t.Int($"SELECT STATE FROM LTP WHERE ID = {job} AND RES = 0"));
            Assert.Equal("Unknown code of Procedure", t.Str($"SELECT ERR FROM LTP WHERE ID = {unknown} AND RES = -1"));
        }
    }
}
