/*
 * Runs the service passes over test databases set up with chosen tasks and checks what the passes
 * leave in the tables: creating and upgrading a database, filling dictionaries and DOCREF, the
 * daily cleanup and script, full-text indexing of files, and loading settings files into PROP.
 * Each test makes its own TestDb, whose constructor already runs passes until one changes nothing,
 * so later RunAll calls only see the changes made by the test.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using MegaKit;
using Xunit;

namespace MegaServ.Tests
{
    public class PassTests
    {
        /// <summary>
        /// Book has two 260 fields; the date 2003 in the second one is what the SORT1 key later
        /// shows.
        /// </summary>
        static readonly string Book = TestDb.Doc("am", "001b1", "1001 $aTolstoy, Lev", "24510$aWar and peace", "260  $aMoscow$bNauka$c1998",
            "260  $c2003", "650 0$aNovels", "85640$uhttp://x");

        [Fact]
        public void NewDatabaseIsCreatedThenUpgradedWhenItsVersionDiffers()
        {
            var t = new TestDb("rusmarc", "DictSupport", "FullTextIndexing", "IriSupport");
            Assert.Equal("rusmarc", t.Str("SELECT TRES FROM DBRES WHERE NAME = N'MarcFormat'"));
            Assert.Equal(AppData.MegaServVersion, t.Str("SELECT TRES FROM DBRES WHERE NAME = N'MegaServ.Version'"));
            Assert.Equal(1, t.Int("SELECT IRES FROM DBRES WHERE NAME = N'DOC_ID'"));
            // Right after construction the database is current, so another pass reports no change.
            Assert.False(t.App.Run());

            // Resets the stored version and swaps RefreshDictCnt for a stub; the checks then show
            // that a single pass, which itself reports no change, writes the current version back
            // and that RefreshDictCnt now returns 0.
            t.Exec("UPDATE DBRES SET TRES = N'0' WHERE NAME = N'MegaServ.Version'");
            t.Exec("CREATE OR ALTER PROCEDURE dbo.RefreshDictCnt AS SELECT 1");
            Assert.Equal(1, t.RunAll());
            Assert.Equal(AppData.MegaServVersion, t.Str("SELECT TRES FROM DBRES WHERE NAME = N'MegaServ.Version'"));
            Assert.Equal(0, t.Exec("dbo.RefreshDictCnt"));
        }

        [Fact]
        public void DictSupportFillsDictionariesAndDocRef()
        {
            var t = new TestDb("marc21", "DictSupport");
            int id = t.AddDoc(Book);
            // One pass fills DOCREF and the dictionaries for the new record, and a second finds
            // nothing to do.
            Assert.Equal(2, t.RunAll());
            var r = t.Row($"SELECT * FROM DOCREF WHERE DOC_ID = {id}");
            Assert.Equal(0, r.AsInt("REFRESH"));
            // Sort keys are lowercased and joined with "/": date with title for SORT1, author with
            // title for SORT2; ERES shows "url" because of the 856 field.
            Assert.Equal("2003/war and peace", r["SORT1"]);
            Assert.Equal("tolstoy, lev/war and peace", r["SORT2"]);
            Assert.Equal("url", r["ERES"]);
            Assert.Equal("am", r["DOCTYPE"]);
            Assert.Equal("War and peace", r["TITLE"]);
            Assert.Equal(1, t.Int("SELECT CNT FROM IDX WHERE DICT = N'AUTHOR' AND TERM = N'Tolstoy, Lev'"));
            Assert.Equal(1, t.Int("SELECT COUNT(*) FROM IDX WHERE DICT = N'PUBLISHER' AND TERM = N'Nauka'"));
            Assert.Equal(4, t.Int("SELECT COUNT(*) FROM IDX WHERE DICT = N'ALL'"));
            Assert.Equal(1, t.Int($"SELECT COUNT(*) FROM IDXX x JOIN IDX i ON i.IDX_ID = x.IDX_ID WHERE i.DICT = N'ALL' AND i.TERM = N'Novels' AND x.DOC_ID = {id}"));

            // A row in work_del asks for a document's removal; one run deletes its IDX and DOCREF
            // rows and empties work_del.
            t.Exec($"INSERT INTO work_del(DOC_ID) VALUES({id})");
            t.RunAll();
            Assert.Equal(0, t.Int("SELECT COUNT(*) FROM IDX"));
            Assert.Equal(0, t.Int("SELECT COUNT(*) FROM DOCREF"));
            Assert.Equal(0, t.Int("SELECT COUNT(*) FROM work_del"));
        }

        [Fact]
        public void WebOptionRefreshesDocRefWithoutDictionaries()
        {
            // The ":web" suffix becomes the task's Option; with it DOCREF is still refreshed but
            // no dictionary terms are written.
            var t = new TestDb("marc21", "DictSupport:web");
            int id = t.AddDoc(TestDb.Doc("am", "24510$aLocal file"));
            // Links the document to a stored object through DOCRES, which makes ERES read "file".
            t.Exec($"INSERT INTO MOBJECT(IDT, NAME, MSTATE) VALUES(1, N'f', 0) INSERT INTO DOCRES(DOC_ID, ID_MO) VALUES({id}, 1)");
            t.RunAll();
            Assert.Equal(0, t.Int("SELECT COUNT(*) FROM IDX"));
            Assert.Equal("file", t.Str($"SELECT ERES FROM DOCREF WHERE DOC_ID = {id} AND REFRESH = 0"));
        }

        [Fact]
        public void DailyCleanupAndScriptRunOnceADay()
        {
            var t = new TestDb();
            // CHSDATE holds OLE Automation day numbers, so today minus 40 is forty days ago.
            double today = DateTime.Today.ToOADate();
            t.Exec("INSERT INTO PROP(STAFF_ID, NAME, VAL) VALUES(0, N'Circulation.StoragePeriodOfReaderOrders', N'30'), " +
                "(0, N'MegaServ.OnceDailyScript', N'INSERT INTO STAFF(LOGIN) VALUES(N''daily'')')");
            // With a storage period of 30 days, only doc 1 (state 2, forty days old) is removed;
            // doc 2 is too recent and doc 3 has state 1.
            t.Exec($"INSERT INTO BOOKSTATES(DOC_ID, STATE, CHSDATE) VALUES(1, 2, {today - 40}), (2, 2, {today - 10}), (3, 1, {today - 40})");
            // Clearing the stored date makes the daily work due now; the second RunAll must not
            // repeat it, so the script inserts exactly one 'daily' row.
            t.Exec("DELETE FROM PROP WHERE NAME = N'MegaServ.OnceDailyDate'");
            t.RunAll();
            t.RunAll();
            Assert.Equal(new[] { 2, 3 }, t.Use().GetIntList("SELECT DOC_ID FROM BOOKSTATES ORDER BY DOC_ID"));
            Assert.Equal(1, t.Int("SELECT COUNT(*) FROM STAFF WHERE LOGIN = N'daily'"));
        }

        [Fact]
        public void FullTextIndexingReadsLinkedAndStoredFiles()
        {
            var t = new TestDb("marc21", "FullTextIndexing");
            string a = Path.Combine(t.App.Path, "a.txt"), b = Path.Combine(t.App.Path, "b_txt");
            File.WriteAllText(a, "Alpha beta, go alpha!");
            File.WriteAllText(b, "Gamma");
            // Objects a, b and c are linked files, c pointing at a path that does not exist; the
            // next insert adds d with its content stored in ITEM and e with no content.
            t.Exec($"INSERT INTO MOBJECT(IDT, NAME, TYP, CRDATE, LINK, MSTATE) VALUES(1, N'a', N'txt', 1, {a.ToSql()}, 1), " +
                $"(1, N'b', N'txt', 2, {b.ToSql()}, 0), (1, N'c', N'txt', 3, {(a + "x").ToSql()}, 1)");
            t.Use().ExecWithParam("INSERT INTO MOBJECT(IDT, NAME, TYP, CRDATE, MSTATE, ITEM) VALUES(1, @n, N'txt', 4, 1, @item), (1, N'e', N'txt', 5, 1, NULL)",
                new SqlParameter("@n", t.Name), new SqlParameter("@item", Encoding.UTF8.GetBytes("Delta words")));
            t.RunAll();
            // Readable objects end with state 0, the missing link with 1004 and the empty ITEM
            // with 1002.
            Assert.Equal("0 0 1004 0 1002", string.Join(" ", t.Use().GetIntList("SELECT MSTATE FROM MOBJECT ORDER BY ID_MO")));
            Assert.True(File.Exists(Path.Combine(t.App.Path, "b.txt")));
            // Terms are lowercased and deduplicated, and "go" is skipped as shorter than three
            // letters; object 1 has two distinct terms, alpha and beta.
            Assert.Equal("alpha beta delta gamma words", string.Join(" ", t.Use().Query("SELECT TERM FROM IDXFULL ORDER BY TERM").ConvertAll(x => x["TERM"])));
            Assert.Equal(2, t.Int("SELECT COUNT(*) FROM IDXFULLX WHERE ID_MO = 1"));
        }

        [Fact]
        public void SettingsFilesOfTheDatabaseFormatGoIntoPropUnlessThere()
        {
            var t = new TestDb();
            // Settings files sit under xml/<format>, and each goes into PROP under its file name
            // without extension.
            string dir = Directory.CreateDirectory(Path.Combine(t.App.Path, "xml", "marc21")).FullName;
            File.WriteAllText(Path.Combine(dir, "Export.xml"), "<a/>");
            File.WriteAllText(Path.Combine(dir, "Kept.xml"), "<new/>");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(t.App.Path, "xml", "rusmarc")).FullName, "B.xml"), "<b/>");
            t.Exec("INSERT INTO PROP(STAFF_ID, NAME, VAL) VALUES(0, N'Kept', N'old')");
            string name = t.Name + "r";
            t.App.adb.Add(new AppDataBase { Name = name, MarcFormat = "rusmarc", ConnectionString = TestDb.ConnectionString(name) });
            t.RunAll();
            Assert.Equal("<a/>", t.Str("SELECT VAL FROM PROP WHERE NAME = N'Export'"));
            // An existing PROP value is not overwritten by the file of the same name.
            Assert.Equal("old", t.Str("SELECT VAL FROM PROP WHERE NAME = N'Kept'"));
            // The second database has format rusmarc, so it receives only B.xml.
            db.conn.SetConnectionString(TestDb.ConnectionString(name));
            Assert.Equal(new[] { "B" }, db.conn.Query("SELECT NAME FROM PROP WHERE VAL LIKE N'<%'").ConvertAll(x => x["NAME"]));
        }

        [Fact]
        public void LoadTermsAllTakesWordsOfThreeLettersOrMore()
        {
            var fti = new FullTextIndexing();
            fti.LoadTermsAll("Cat's 42 dog, ОКНО ok end");
            // aTermSet is private, so it is read by reflection.
            var terms = (System.Collections.Generic.SortedSet<string>)typeof(FullTextIndexing).GetProperty("aTermSet",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(fti);
            // "Cat's" yields "cat" since "s" is too short, digits and "ok" are dropped, and
            // Cyrillic words are lowercased too.
            Assert.Equal(new[] { "cat", "dog", "end", "окно" }, terms);
        }
    }
}
