/*
 * Runs one maintenance pass over a single database. Run points the shared db.conn connection at
 * ConnectionString, creates or upgrades the schema from embedded scripts, and clears pending
 * document contexts. It then runs the once-a-day jobs and the configured tasks, takes at most one
 * queued long-running procedure and dispatches it by op code. Those procedures can export records
 * to a file, copy them into another database, import a file together with its inventory fields
 * into INV, or apply a scripted group edit. Each reads its record selection from a work table
 * named in the task row and reports its outcome through LTProc.DoneLTP. All SQL here goes through
 * the connection that Run configures first.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using MegaKit;
using MegaServ.Properties;
using static MegaKit.tt;
using static MegaKit.db;

namespace MegaServ
{
    public class AppDataBase
    {
        /// <summary>
        /// Sequence number for GetUniqueFileName. It starts at 1 and grows by one per call, so two
        /// exports from this instance get different suffixes even when their date part matches.
        /// </summary>
        public int FileCounter { get; set; }

        public string Name { get; set; }

        public string ConnectionString { get; set; }

        /// <summary>
        /// Tasks run by Run in list order. The switch matches Name exactly, while the StudWorks
        /// script check ignores letter case.
        /// </summary>
        public List<ServTask> aTask { get; set; }

        /// <summary>
        /// Written into DBRES under the name MarcFormat when the database is created or that row is
        /// missing. An existing row is left as it is.
        /// </summary>
        public string MarcFormat { get; set; }

        /// <summary>
        /// When true at the end of Run, dbo.RefreshDictCnt is executed. It is set by the
        /// document-context deletion and by a DictSupport run that reports changes.
        /// </summary>
        public bool bRefreshDicts { get; set; }

        public AppDataBase()
        {
            aTask = new List<ServTask>();
            FileCounter = 1;
            MarcFormat = "marc21";
            bRefreshDicts = false;
        }

        public bool Run()
        {
            // Every later query in this class goes through this shared connection, so it must be
            // configured before any SQL below.
            db.conn.SetConnectionString(ConnectionString);
            db.conn.CmdTimeOut = 7200;
            db.conn.ResetFormat();

            AppData.Logout("DataBase: " + Name);

            // A null or empty OBJECT_ID result means there is no user table DOC. That is taken as
            // a blank database, and the full creation script is applied.
            if (String.IsNullOrEmpty(db.conn.GetString("SELECT OBJECT_ID(N'DOC', N'U')"))) // DB NOT EXISTS
            {
                AppData.Logout("Разметка базы данных ...");
                if (!db.conn.ExecScript(Resources.MegaCreate))
                {
                    return false;
                }
                // Runs only for a freshly created database. If the creation script fails, Run
                // returns false before any DBRES row is written.
                QRow.Exec("INSERT INTO DBRES(NAME, TRES) VALUES(N'MarcFormat', {0})", this.MarcFormat.ToSql());
                AppData.Logout("OK");
            }
            // Covers databases created earlier without this row. The IF NOT EXISTS guard makes it
            // a no-op for a database just created above.
            db.conn.Exec($"IF NOT EXISTS (SELECT NAME FROM DBRES WHERE NAME='MarcFormat') INSERT INTO DBRES(NAME,TRES) VALUES ('MarcFormat', {this.MarcFormat.ToSql()})");
            // Seeding the version with '0' gives the comparison below a value to check, so a
            // database that was never initialised goes through the script chain.
            db.conn.Exec("IF NOT EXISTS (SELECT NAME FROM DBRES WHERE NAME='MegaServ.Version') INSERT INTO DBRES(NAME,TRES) VALUES ('MegaServ.Version', '0')");
            string strDBVersion = db.conn.GetString("SELECT TRES FROM DBRES WHERE NAME='MegaServ.Version'");
            // Any difference triggers the chain, not only an older stored value, so the scripts
            // are re-applied whenever the application version changes.
            if (strDBVersion != AppData.MegaServVersion)
            {
                AppData.Logout("Инициализация...");
                // Each script runs only while all previous ones succeeded. The first failure skips
                // the rest and leaves the version unchanged, so the whole chain is retried on the
                // next Run.
                bool bRes = db.conn.ExecScript(Resources.AlterTable);
                if (bRes) bRes = db.conn.ExecScript(Resources.MegaServ);
                if (bRes) bRes = db.conn.ExecScript(Resources.Acquisition);
                if (bRes) bRes = db.conn.ExecScript(Resources.Provision);
                if (bRes) bRes = db.conn.ExecScript(Resources.ProvData);
                if (bRes) bRes = db.conn.ExecScript(Resources.ProvFgos);
                if (bRes) bRes = db.conn.ExecScript(Resources.SSTag);
                if (bRes) bRes = db.conn.ExecScript(Resources.PropDefaults);
                
                // The results of these three code-table scripts are ignored, so their failure does
                // not block initialisation.
                db.conn.ExecScript(Resources.code_country);
                db.conn.ExecScript(Resources.code_language);
                db.conn.ExecScript(Resources.ed_relcodes);
                // The format-specific scripts and the StudWorks script join the same success chain
                // as the core scripts.
                if (mf.RUSMARC && bRes) bRes = db.conn.ExecScript(Resources.FixTag);
                if (mf.MARC21 && bRes) bRes = db.conn.ExecScript(Resources.T008);
                // The StudWorks script is applied only when a task with that name, in any letter
                // case, is configured.
                if (aTask.FindIndex(x => x.Name.ToLower() == "studworks") >= 0 && bRes) bRes = db.conn.ExecScript(Resources.StudWorks);
                if (!bRes)
                {
                    AppData.Logout("Произошла ошибка во время инициализации!");
                    return false;
                }
                // Recorded only after every chained script succeeded.
                db.conn.Exec($"UPDATE DBRES SET TRES = {AppData.MegaServVersion.ToSql()} WHERE NAME='MegaServ.Version'");
                AppData.Logout("OK");
            }

            db.conn.Exec("dbo.DropTmpwTables");
            // A non-zero row count in work_del runs dbo.DeleteDocContext and flags the dictionary
            // counters for refresh at the end of Run.
            int cnt = QRow.GetInt("SELECT count(*) FROM work_del");
            if (cnt > 0)
            {
                AppData.Logout($"Удаление контекста документов - {cnt}.");
                db.conn.Exec("dbo.DeleteDocContext");
                AppData.Logout("OK");
                bRefreshDicts = true;
            }

            // Called on every Run, but its body acts at most once per day, as tracked in the
            // MegaServ.OnceDailyDate property.
            RunOnceDailyProc();

            // Becomes true when any task reports a change or a queued procedure is taken. This is
            // the value Run returns.
            bool bIsChanged = false;
            foreach(var i in aTask)
            {
                // Task names are compared case-sensitively here, and unknown names are skipped.
                switch(i.Name)
                {
                    case "DictSupport":
                        DictSupport ds = new DictSupport();
                        // An Option of 'web', in any letter case, selects the web mode. A null
                        // Option yields false through the null-conditional.
                        bool bWeb = i.Option?.ToLower() == "web";
                        bool bRes = ds.Run(bWeb);
                        bIsChanged |= bRes;
                        if (bRes) bRefreshDicts = true;
                        break;
                    case "FullTextIndexing":
                        FullTextIndexing fti = new FullTextIndexing();
                        bIsChanged |= fti.Run();
                        break;
                    case "IriSupport":
                        IriSupport irs = new IriSupport();
                        bIsChanged |= irs.Run();
                        break;
                }
            }

            // At most one queued procedure is handled per Run. An empty row means nothing is
            // queued.
            QRow qTask = LTProc.GetLTP();
            if (!qTask.IsEmpty())
            {
                // Taking a procedure counts as a change even if it later fails.
                bIsChanged = true;
                switch ((LTP)qTask.AsInt("OPCODE"))
                {
                    case LTP.RebuildDictByName:
                        AppData.Logout($"Перестроение словаря {qTask["NAME"]}");
                        LTProc.StartLTP(qTask);
                        LTProc.DoneLTP(qTask, QRow.Load($"dbo.RebuildDict {qTask["NAME"].ToSql()}"));
                        AppData.Logout("OK");
                        break;

                    case LTP.RebuildAllDicts:
                        AppData.Logout("Перестроение всех словарей");
                        LTProc.StartLTP(qTask);
                        LTProc.DoneLTP(qTask, QRow.Load("dbo.RebuildAllDicts"));
                        AppData.Logout("OK");
                        break;

                    // DownloadDocs, CopyDocsToAnotherDB, UploadDocs and GroupEdit call DoneLTP
                    // themselves, so unlike the rebuild cases no DoneLTP follows them here.
                    case LTP.DownloadDocs:
                        AppData.Logout($"Выгрузка документов из базы данных. Количество: {qTask.AsInt("IPARAM")}");
                        LTProc.StartLTP(qTask);
                        DownloadDocs(qTask);
                        AppData.Logout("OK");
                        break;

                    case LTP.CopyDocs:
                        AppData.Logout($"Копирование документов в БД '{qTask["TPARAM"]}'. Количество: {qTask.AsInt("IPARAM")}");
                        LTProc.StartLTP(qTask);
                        CopyDocsToAnotherDB(qTask);
                        AppData.Logout("OK");
                        break;

                    case LTP.UploadDocs:
                        AppData.Logout("Загрузка документов в базу данных.");
                        LTProc.StartLTP(qTask);
                        UploadDocs(qTask);
                        // UploadDocs sets RPARAM to the number of loaded records, so the count
                        // printed here comes from that call.
                        AppData.Logout($"OK. Загружено документов: {qTask.AsString("RPARAM")}");
                        break;

                    case LTP.GroupEdit:
                        AppData.Logout($"Групповая корректировка. Документов: {qTask.AsInt("IPARAM")}");
                        LTProc.StartLTP(qTask);
                        GroupEdit(qTask);
                        // GroupEdit does not change RPARAM, so this prints whatever value the task
                        // row already held.
                        AppData.Logout($"OK. Загружено документов: {qTask.AsString("RPARAM")}");
                        break;

                    case LTP.UpdateDocTable:
                        AppData.Logout("Таблица DOCREF: глобальное обновление");
                        LTProc.StartLTP(qTask);
                        new DictSupport().UpdateDocRef();
                        LTProc.DoneLTP(qTask, 0);
                        AppData.Logout("OK");
                        break;
                    // Unrecognised op codes are still marked as started, then finished at once
                    // with -1 and a message.
                    default:
                        LTProc.StartLTP(qTask);
                        LTProc.DoneLTP(qTask, -1, "Unknown code of Procedure");
                        break;
                }
            }
            if (bRefreshDicts) QRow.Exec("dbo.RefreshDictCnt");
            // Runs on every pass, but inserts only property names that are not yet present.
            SaveXmlFilesToProp();
            return bIsChanged;
        }

        /// <summary>
        /// Reads a SQL file located through AppData.App.GetSqlPath and runs it as one script. When
        /// idx is given, every '&amp;IDX' is replaced first, so idx '2' turns 'tmp&amp;IDX' into
        /// 'tmp2'.
        /// </summary>
        public static bool ExecSqlScript(string fileName, string idx = "")
        {
            // File.ReadAllText throws when the file does not exist, so the check below only
            // catches an empty file.
            string sqlFile = File.ReadAllText(AppData.App.GetSqlPath(fileName));
            if (String.IsNullOrEmpty(sqlFile))
            {
                AppData.Err($"Файл '{fileName}' найден!", "ExecSqlScript");
                return false;
            }

            if (!String.IsNullOrEmpty(idx))
            {
                sqlFile = sqlFile.Replace("&IDX", idx);
            }
            return db.conn.ExecScript(sqlFile);
        }

        /// <summary>
        /// Runs CreateDbObjects.sql unless the stored procedure dbo.DropDict already exists, which
        /// is taken as the sign that the objects are present.
        /// </summary>
        private bool CreateDbObjects()
        {
            if (db.conn.GetInt("SELECT OBJECT_ID ( 'dbo.DropDict', 'P' ) ") == 0) // Нет объектов
            {
                if (!ExecSqlScript("CreateDbObjects.sql"))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Seeds PROP from the XML files in AppData.App.XmlPath. Each file's name without extension
        /// becomes NAME and its text becomes VAL, stored with STAFF_ID 0.
        /// </summary>
        public void SaveXmlFilesToProp()
        {
            string path = AppData.App.XmlPath;
            if (!Directory.Exists(path))
            {
                // A missing folder is not an error; nothing is loaded.
                return;
            }
            DirectoryInfo di = new DirectoryInfo(path);
            foreach (var i in di.GetFiles("*.xml"))
            {
                string name = Path.GetFileNameWithoutExtension(i.Name);
                string val = File.ReadAllText(i.FullName);
                if (!string.IsNullOrEmpty(val))
                {
                    // Inserts only when no STAFF_ID 0 row with that name exists, so values already
                    // in the database are never overwritten. The row count from Exec tells whether
                    // the file was actually loaded.
                    if (db.conn.Exec($"if not exists( select 1 from PROP where NAME={name.ToSql()} and STAFF_ID=0) insert into PROP(NAME,STAFF_ID, VAL) values({name.ToSql()},0,{val.ToSql()})") > 0)
                    {
                        AppData.Logout($"Файл '{i.Name}' загружен.");
                    }
                }
            }
        }

        /// <summary>
        /// Процедура экспорта документов из БД
        /// </summary>
        /// <param name="qltp"></param>
        public void DownloadDocs(QRow qltp)
        {
            //DOC_ID, CHARSET, TRAIL_ID (,0 - not used)
            string sTmpIDs = qltp["tparam"];
            // The part of TPARAM before the comma picks the charset. A part after it equal to '1'
            // turns bTrailRead on, so '2,1' gives UTF-8 output with trail reading.
            int iCharset = tt.ToInt(tt.Div1(sTmpIDs, ",", false, false), 0);
            bool bTrailRead = tt.Div2(sTmpIDs, ",", false, false) == "1";

            // The output file is created in the system temp folder, and its path is handed back
            // through DoneLTP.
            string FileName = GetUniqueFileName() + ".iso";

            // The DOC_ID column of the task row is read as a flag here; it decides whether each
            // record is converted before export.
            bool bConvert = qltp.AsBool("DOC_ID");
            MarcConverter conv = null;
            if (bConvert)
            {
                conv = new MarcConverter();
            }

            // Records come from DOC joined to the work table named in NAME and are written in the
            // work table's ID order.
            QData qdData = QData.Load("SELECT d.* FROM DOC d JOIN {0} t ON d.DOC_ID=t.DOC_ID ORDER BY t.ID", QuoteTableName(qltp["NAME"]));
            Encoding Ansi = Encoding.GetEncoding(1251);
            Encoding Ecl;
            // Charset 1 writes code page 1251, 2 writes UTF-8, and any other value writes UTF-16
            // (Encoding.Unicode).
            if (iCharset == 1) Ecl = Ansi; else if (iCharset == 2) Ecl = Encoding.UTF8; else Ecl = Encoding.Unicode;
            try
            {
                // The writer is opened with append set to false, so an existing file with that
                // name is replaced.
                using (StreamWriter sw = new StreamWriter(FileName, false, Ecl))
                {
                    foreach (var i in qdData)
                    {
                        var mr = MarcRecord.Load(i);
                        if (bConvert)
                        {
                            mr = conv.DoConvert(mr, mf.MARC21);
                        }
                        string sRes = mr.DocToMarc(bTrailRead);
                        // For charset 2, the record text also passes through MarcRecord.ToUTF8
                        // before the UTF-8 writer writes it.
                        if (iCharset == 2) sRes = MarcRecord.ToUTF8(sRes);
                        sw.Write(sRes);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including failing to open the file, ends the task with -1 and the
                // exception message and skips the statistics entry.
                LTProc.DoneLTP(qltp, -1, e.Message);
                return;
            }
            LTProc.DoneLTP(qltp, 0, "", FileName);
            string User = QRow.GetString($"SELECT [LOGIN] FROM STAFF WHERE ID={qltp.AsInt("STAFF_ID")}");
            // Op code 908 records the convert flag, record count, charset and trail flag under the
            // login of the task's STAFF_ID.
            new MarcStat() { OpCode = 908, str1 = ToStr(tt.ToInt(bConvert), false), int1 = qdData.Count, int2 = iCharset, int3 = ToInt(bTrailRead) }.Logout(User);
        }

        /// <summary>
        /// Copies the records listed in the work table into the database named in TPARAM. It can
        /// give each record a new identity and copy its INV rows, then logs statistics in both
        /// databases.
        /// </summary>
        public void CopyDocsToAnotherDB(QRow qltp)
        {
            try
            {
                //docID = docID % 2 (0:фонды (inv) не копировать; 1:фонды (inv) копировать)
                //docID = docID / 2 (0:документ не переделывать; 1:документ копировать с переделкой (new ID, Date etc))
                bool bInv = ToBool(qltp.AsInt("DOC_ID") % 2);
                // DOC_ID 0 copies records unchanged without inventory, 1 adds the inventory, 2
                // re-identifies records without inventory, and 3 does both.
                bool bDoc = ToBool(qltp.AsInt("DOC_ID") / 2);
                string targetDb = qltp["TPARAM"];
                // Closing brackets are doubled so the name can sit inside [ ] in the SQL below.
                string dbSql = targetDb.Replace("]", "]]");

                // The column list comes from this database's INV table. DOC_ID is dropped because
                // it is set to the new id, and INV_ID because it is not supplied. The target INV
                // must have every remaining column.
                List<string> lsInvColumns = conn.GetTableColumns("INV");
                lsInvColumns.Remove("INV_ID");
                lsInvColumns.Remove("DOC_ID");
                string invColumns = lsInvColumns.ToStr(", ");

                QData qdData = QData.Load("SELECT d.* FROM DOC d JOIN {0} t ON d.DOC_ID=t.DOC_ID ORDER BY t.ID", QuoteTableName(qltp["NAME"]));
                int cnt = qdData.Count();
                // Reserves a block of ids in the target with one UPDATE: IRES grows by cnt, and
                // the new value minus cnt is the first id. With IRES 100 and 5 records, the update
                // yields 105 and the records get ids 100 to 104.
                int docId = QRow.GetInt("declare @docId as int update [{0}].dbo.DBRES set @docId=IRES=IRES+{1} WHERE NAME='DOC_ID' select @docId AS DOC_ID", dbSql, cnt) - cnt;

                foreach (var i in qdData)
                {
                    var mr = MarcRecord.Load(i);
                    // For re-identified records, the 0010 value moves to 0030, 0010 gets a new
                    // 32-digit hex GUID and 0050 the current MARC date. Empty tags are then
                    // removed and the tags sorted.
                    if (bDoc)
                    {
                        mr.Set000();
                        mr.SetSubTag("0030", mr.GetSubTag("0010"));
                        mr.SetSubTag("0010", Guid.NewGuid().ToString("N"));
                        mr.SetSubTag("0050", tt.GetMarcDate());
                        mr.RemoveEmptyTags();
                        mr.SortTags();
                    }
                    string docData = mr.Unparse();

                    // The record body is passed as a SqlParameter, while RECTYPE and BIBLEVEL are
                    // inlined through ToSql.
                    string cmd = $"INSERT into [{dbSql}].dbo.DOC(DOC_ID,RECTYPE,BIBLEVEL,ITEM) VALUES({docId}, {ToSql(mr.RecType)}, {ToSql(mr.BibLevel)}, @item)";
                    int inserted = conn.ExecWithParam(cmd, new SqlParameter("@item", docData));

                    // Inventory is copied only when the DOC row was inserted. Every INV row of the
                    // source DOC_ID is copied under the new id.
                    if (bInv && inserted > 0)
                    {
                        QRow.Exec($"INSERT INTO [{dbSql}].dbo.INV(DOC_ID,{invColumns}) SELECT {docId},{invColumns} FROM INV WHERE DOC_ID={i.AsInt("DOC_ID")}");
                    }
                    // The id advances even when no row was inserted, so each source record keeps
                    // its own slot in the reserved block.
                    docId++;
                }
                // Completion is reported before the statistics rows are written.
                LTProc.DoneLTP(qltp, 0);

                string User = QRow.GetString($"SELECT [LOGIN] FROM STAFF WHERE ID={qltp.AsInt("STAFF_ID")}");
                new MarcStat() { OpCode = 905, str1 = targetDb, int1 = cnt, int2 = ToInt(bDoc), int3 = ToInt(bInv) }.Logout(User);

                string dbName = GetDbNameFromConnectionString();
                // A matching row with op code 906 goes straight into the target's MARCSTAT, naming
                // this database as the source.
                QRow.Exec($"INSERT INTO [{dbSql}].dbo.MARCSTAT(USERNAME,OPCODE,DATESTAT,STR1,INT1,INT2,INT3) VALUES({User.ToSql()}, 906, {DateTime.Today.ToSql()}, {dbName.ToSql()}, {cnt}, {ToInt(bDoc)}, {ToInt(bInv)})");
            }
            catch (Exception e)
            {
                LTProc.DoneLTP(qltp, -1, e.Message);
            }

        }

        /// <summary>
        /// Imports a file named in NAME record by record. Each record starts with a five-char
        /// length and ends with 0x1D; it is saved, and its inventory tag is moved into INV rows.
        /// </summary>
        public void UploadDocs(QRow qltp)
        {
            #region Init
            LTProc.StartLTP(qltp);
            bool bConvert = qltp.AsBool("DOC_ID");
            MarcConverter conv = null;
            if (bConvert)
            {
                conv = new MarcConverter();
            }
            // The buffer starts at 10000 chars and is replaced by a larger one when a record
            // declares a longer length. It never shrinks.
            int BUFSIZE = 10000;
            int SIZELEN = 5; //длина маркера размера в байтах
            char[] buf = new char[BUFSIZE];

            #endregion
            try
            {
                #region Calc Encoding
                // IPARAM 1 reads code page 1251, 2 reads UTF-8, 4 reads code page 866, and any
                // other value reads UTF-16.
                int nType = qltp.AsInt("IPARAM");
                Encoding Ecl;
                if (nType == 1) Ecl = Encoding.GetEncoding(1251);
                else if (nType == 2) Ecl = Encoding.UTF8;
                else if (nType == 4) Ecl =  Encoding.GetEncoding(866); else Ecl = Encoding.Unicode;
                #endregion Calc Encoding

                // detectEncodingFromByteOrderMarks is true, so a byte order mark can override the
                // chosen encoding. That is why the checks below use sr.CurrentEncoding.
                using (StreamReader sr = new StreamReader(qltp["NAME"], Ecl, true))
                {
                    int cntDoc = 0;
                    // The loop stops at end of file or when fewer than five chars remain for the
                    // next length.
                    while (!sr.EndOfStream && sr.ReadBlock(buf, 0, SIZELEN) == SIZELEN)
                    {
                        string str = new string(buf, 0, SIZELEN);
                        // A parsed length of 0 aborts the whole import through the catch below.
                        int nLen = ToInt(str, 0);
                        if (nLen == 0)
                        {
                            throw new Exception("Wrong MARC Format. Wrong Leader");
                        }

                        if (nLen > BUFSIZE)
                        {
                            buf = new char[nLen];
                            BUFSIZE = nLen;
                            // The five length chars are still in the old buffer. Copying them
                            // keeps them at the start of the new one, because the record string is
                            // built from buf[0].
                            str.CopyTo(0, buf, 0, SIZELEN);
                        }

                        string sMarc = "";
                        // In UTF-8 the declared length counts bytes, not chars, so the record is
                        // read char by char up to its 0x1D terminator instead.
                        if (sr.CurrentEncoding.HeaderName == "utf-8")
                        {
                            int i = SIZELEN;
                            int ch;
                            do
                            {
                                ch = sr.Read();
                                if (ch < 0)
                                {
                                    throw new Exception("Wrong File Format. Wrong End Of Doc (1d).");
                                }
                                buf[i++] = (char)ch;
                            } while (ch != 0x1D);
                            sMarc = new string(buf, 0, i);
                        }
                        else
                        {
                            // Other encodings read exactly nLen - 5 more chars. A length of 00850
                            // reads 845 chars, and the last of them must be 0x1D.
                            int cnt = sr.ReadBlock(buf, SIZELEN, nLen - SIZELEN);
                            if (buf[cnt + SIZELEN - 1] != 0x1D)
                            {
                                throw new Exception("Wrong File Format. Wrong End Of Doc (1d).");
                            }
                            sMarc = new string(buf, 0, cnt + SIZELEN);
                        }

                        if (sr.CurrentEncoding == System.Text.Encoding.UTF8)
                        {
                            sMarc = MarcRecord.FromUTF8(sMarc);
                        }

                        // Records with 'd' at leader position 5 are skipped and not counted.
                        if (sMarc.Length > 5 && sMarc[5] == 'd')
                        {
                            continue;
                        }

                        MarcRecord mr = new MarcRecord(MarcRecord.MarcToDocItem(sMarc));
                        // Parity ControlTag/InvTag
                        string prp = GetProp("MarcFormat.ParityMarcInv", "", -1);
                        // The property starts with a three-digit inventory tag, followed by
                        // comma-separated entries of a subfield code plus a column name; 'cT990t'
                        // stores subfield c in column T990t. When the property is off, the
                        // built-in mapping for tag 993 is used.
                        if (IsOff(prp))
                        {
                            prp = "993,cT990t,dT090h,eT090e,fT090f,gT090w,hT876c,iT876p,jT020d,kT020e,lT990n,mCNT,nREGDATE,oINVMODE,pCUSTOM1,qCUSTOM2,rCUSTOM3,sCUSTOM4,tCUSTOM5,uINT1,vDATE1,wSOURCE,xRFID,ySHELF"; // Default
                        }
                        string sTag = prp.Substring(0, 3);
                        // A value whose first three chars are not a number also falls back to the
                        // default, and a message is logged.
                        if (!IsNumber(sTag))
                        {
                            prp = "993,cT990t,dT090h,eT090e,fT090f,gT090w,hT876c,iT876p,jT020d,kT020e,lT990n,mCNT,nREGDATE,oINVMODE,pCUSTOM1,qCUSTOM2,rCUSTOM3,sCUSTOM4,tCUSTOM5,uINT1,vDATE1,wSOURCE,xRFID,ySHELF"; // Default
                            sTag = prp.Substring(0, 3);
                            tt.Logout("Неверный формат параметра MarcFormat.ParityMarcInv. Используется значение по умолчанию!");
                        }
                        // The inventory tags are taken out before the record is saved, so they are
                        // stored only as INV rows and are not converted.
                        List<MarcTag> lstInvs = mr.GetTags(sTag);
                        if (lstInvs.Count > 0)
                        {
                            mr.DeleteTags(sTag);
                        }
                        if (bConvert)
                        {
                            mr = conv.DoConvert(mr, !mf.MARC21);
                        }
                        // SaveRec must come first, because SaveInvs is then called with the saved
                        // record's mr.DocId.
                        mr.SaveRec();
                        // Save inventory fields
                        SaveInvs(mr.DocId, lstInvs);
                        cntDoc++;
                    }
                    // RPARAM is set on the row so Run can log the loaded count after this method
                    // returns.
                    qltp.Set("RPARAM", cntDoc.ToString(), false);
                    LTProc.DoneLTP(qltp, 0, "", cntDoc.ToString());
                    string User = QRow.GetString($"SELECT [LOGIN] FROM STAFF WHERE ID={qltp.AsInt("STAFF_ID")}");
                    // Op code 907 records the convert flag, loaded count and encoding type.
                    new MarcStat() { OpCode = 907, str1 = tt.ToStr(tt.ToInt(bConvert), false), int1 = cntDoc, int2 = nType }.Logout(User);
                }

            }
            catch (Exception e)
            {
                // Any format error or other exception ends the task with -1 and its message, and
                // no further records are read.
                LTProc.DoneLTP(qltp, -1, e.Message);
            }
        }

        /// <summary>
        /// Builds an extension-less temp-folder path from the MARC date and FileCounter, replacing
        /// every '.' in it with '_'. FileCounter is post-incremented, so the first call uses 1.
        /// </summary>
        public string GetUniqueFileName()
        {
            return $"{Path.GetTempPath()}{tt.GetMarcDate()}_{FileCounter++}".Replace(".", "_");
        }

        /// <summary>
        /// Writes one INV row for docId per inventory tag. It maps subfields to columns through the
        /// same ParityMarcInv property as UploadDocs.
        /// </summary>
        public void SaveInvs(int docId, List<MarcTag> amt)
        {
            string Fields = GetProp("MarcFormat.ParityMarcInv", "", -1);
            if (IsOff(Fields) || !IsNumber(Fields.Substring(0, 3)))
            {
                Fields = "993,cT990t,dT090h,eT090e,fT090f,gT090w,hT876c,iT876p,jT020d,kT020e,lT990n,mCNT,nREGDATE,oINVMODE,pCUSTOM1,qCUSTOM2,rCUSTOM3,sCUSTOM4,tCUSTOM5,uINT1,vDATE1,wSOURCE,xRFID,ySHELF"; // Default
            }

            // Drops the three-digit tag and its comma, leaving only the subfield-to-column
            // entries.
            Fields = Fields.Substring(4);
            List<string> Parity = ToList(Fields, ",", true, true);
            foreach (var i in amt)
            {
                var r = new QRow { Table = "INV" };
                // In each entry, the first char is the subfield code and the rest is the column
                // name; 'dT090h' fills column T090h from subfield d.
                Parity.ForEach(x => r.Add(x.Substring(1), i.GetSubTag(x.Substring(0, 1))));
                r.Norm(false);
                // SIGLA_ID comes from the SIGLAS row whose SHORTNAME equals the T090f value.
                int siglaID = QRow.GetInt("SELECT ID FROM SIGLAS WHERE SHORTNAME={0}", r["T090f"].ToSql());
                r.Add("SIGLA_ID", siglaID, "Int32");
                r.Add("DOC_ID", docId, "Int32");
                // REGDATE holds an OLE Automation date number. A value of 0 becomes NULL, any
                // other number is stored as a double, and a missing value defaults to today.
                QItem qx = r.AsItem("REGDATE");
                if (!qx.IsEmpty())
                {
                    double d = ToDouble(qx.Val.ToString());
                    if (d == 0)
                    {
                        qx.Val = null; qx.Type = "DBNull";
                    }
                    else
                    {
                        qx.Val = d; qx.Type = "Double";
                    }
                }
                else
                {
                    r.Set("REGDATE", DateTime.Today.ToOADate(), false);
                }
                // DATE1 follows the same 0-to-NULL rule but gets no default when it is absent.
                qx = r.AsItem("DATE1");
                if (!qx.IsEmpty())
                {
                    double d = ToDouble(qx.Val.ToString());
                    if (d == 0)
                    {
                        qx.Val = null; qx.Type = "DBNull";
                    }
                    else
                    {
                        qx.Val = d; qx.Type = "Double";
                    }
                }
                string invmode = r["INVMODE"];
                // An INVMODE other than 'I' or 'U' is derived from T090e: 'I' when IsOn accepts
                // it, otherwise 'U'.
                if (invmode != "I" && invmode != "U")
                {
                    string t090e = r["T090e"];
                    r.Set("INVMODE", IsOn(t090e) ? "I" : "U", false);
                }
                r.AsItem("CNT").ConvertToInt();
                // A count of 0 is stored as 1.
                if (r.AsInt("CNT") == 0)
                {
                    r.Set("CNT", 1, false);
                }
                r.SaveWithID("INV_ID");
            }
        }

        /// <summary>
        /// Applies one edit command to every record listed in the work table NAME, in ID order.
        /// Only records the command actually modified are saved.
        /// </summary>
        public void GroupEdit(QRow qltp)
        {
            List<string> cmds = ToList(qltp["TPARAM"], "\r\n", false, false);
            // TPARAM holds the command and up to three arguments on separate lines. The padding
            // lets cmds[1] to cmds[3] be read even when fewer lines are given, so 'DelTag\r\n200'
            // yields cmds[1] '200' with empty cmds[2] and cmds[3].
            cmds.Add(""); cmds.Add(""); cmds.Add(""); cmds.Add("");
            foreach (int docId in conn.GetIntList($"SELECT DOC_ID FROM {QuoteTableName(qltp["NAME"])} ORDER BY ID"))
            {
                var mr = MarcRecord.Load(docId);
                if (!mr.IsEmpty())
                {
                    switch (cmds[0])
                    {
                        case "SetSubTag":
                            // Each case validates its codes and does nothing when they fail.
                            // Subfield edits reject control tags.
                            if (MarcTag.IsSubtag(cmds[1]) && !MarcTag.IsControlTag(cmds[1]))
                            {
                                mr.SetSubTag(cmds[1], cmds[2]);
                            }
                            break;
                        case "Replace":
                            if (MarcTag.IsControlTag(cmds[1]))
                            {
                                break;
                            }
                            List<MarcSubtag> lstsub = null;
                            // Replace edits every occurrence of the subfield, or under mf.RUSMARC
                            // every linked subfield of a link code. Modify is raised only when a
                            // value really changed.
                            if (MarcTag.IsSubtag(cmds[1]))
                            {
                                lstsub = mr.GetMarcSubTags(cmds[1]);
                            }
                            else if (mf.RUSMARC && MarcTag.IsLinkSubTag(cmds[1]))
                            {
                                lstsub = mr.GetAllLinkedMarcSubTags(cmds[1]);
                            }
                            if (lstsub == null)
                            {
                                break;
                            }
                            foreach (var i in lstsub)
                            {
                                i.Set(i.Val.Replace(cmds[2], cmds[3]));
                                if (i.IsModify())
                                {
                                    mr.Modify = true;
                                }
                            }
                            break;
                        case "AddToBegin":
                            if (!MarcTag.IsSubtag(cmds[1]) || MarcTag.IsControlTag(cmds[1]))
                            {
                                break;
                            }
                            // AddToBegin and AddToEnd change only the subfield that GetMarcSubTag
                            // returns.
                            var s = mr.GetMarcSubTag(cmds[1]);
                            if (s == null)
                            {
                                break;
                            }
                            s.Set(cmds[2] + s.Val);
                            break;
                        case "AddToEnd":
                            if (!MarcTag.IsSubtag(cmds[1]) || MarcTag.IsControlTag(cmds[1]))
                            {
                                break;
                            }
                            s = mr.GetMarcSubTag(cmds[1]);
                            if (s == null)
                            {
                                break;
                            }
                            s.Set(s.Val + cmds[2]);
                            break;
                        case "AddSubtag":
                            if (!MarcTag.IsSubtag(cmds[1]) || MarcTag.IsControlTag(cmds[1]))
                            {
                                break;
                            }
                            mr.AddSubTag(cmds[1], cmds[2]);
                            break;
                        case "DelSubtag":
                            if (!MarcTag.IsSubtag(cmds[1]) || MarcTag.IsControlTag(cmds[1]))
                            {
                                break;
                            }
                            mr.DeleteAllSubTags(cmds[1]);
                            break;
                        case "DelTag":
                            if (!MarcTag.IsTag(cmds[1]))
                            {
                                break;
                            }
                            mr.DeleteTags(cmds[1]);
                            break;
                        case "Trim":
                            // '000' as the tag part and '0' as the subfield part are wildcards.
                            // '0000' is let through despite being a control code, so it trims
                            // every subfield of every non-control tag.
                            if (!MarcTag.IsSubtag(cmds[1]) || (MarcTag.IsControlTag(cmds[1]) && cmds[1] != "0000"))
                            {
                                break;
                            }
                            string sTag = cmds[1].Substring(0, 3);
                            string sSub = cmds[1].Substring(3, 1);
                            foreach (var i in mr)
                            {
                                if (MarcTag.IsControlTag(i.Code))
                                {
                                    continue;
                                }
                                if (sTag == "000" || sTag == i.Code)
                                {
                                    foreach (var j in i)
                                    {
                                        if (sSub == "0" || sSub == j.Code)
                                        {
                                            j.Set(j.Val.Trim());
                                        }
                                    }
                                }
                            }
                            break;
                        case "TagTag":
                            {
                                // Identical source and target codes are rejected, because the loop
                                // below would otherwise keep finding the subfield it just added.
                                if (!(MarcTag.IsSubtag(cmds[1]) && !MarcTag.IsControlTag(cmds[1]) && MarcTag.IsSubtag(cmds[2]) &&
                                      !MarcTag.IsControlTag(cmds[2])) || cmds[1] == cmds[2])
                                {
                                    break;
                                }

                                // Moves occurrences one at a time until DeleteSubTag finds none,
                                // then drops tags left empty.
                                while (true)
                                {
                                    var z = mr.DeleteSubTag(cmds[1]);
                                    if (z == null)
                                    {
                                        break;
                                    }
                                    mr.AddSubTag(cmds[2], z.Val);
                                }
                                mr.RemoveEmptyTags();
                            }
                            break;
                        case "RenameTag":
                            {
                                if (!MarcTag.IsTag(cmds[1]) || !MarcTag.IsTag(cmds[2]))
                                {
                                    break;
                                }

                                List<MarcTag> lt = mr.GetTags(cmds[1]);
                                foreach (var i in lt)
                                {
                                    i.Code = cmds[2];
                                }
                                if (lt.Count > 0)
                                {
                                    mr.Modify = true;
                                }
                            }
                            break;
                        case "CopyTag":
                            {
                                if (!MarcTag.IsTag(cmds[1]) || !MarcTag.IsTag(cmds[2]))
                                {
                                    break;
                                }

                                List<MarcTag> lt = mr.GetTags(cmds[1]);
                                foreach (var i in lt)
                                {
                                    // Each copy is a clone with the new code, appended to the
                                    // record; the original tags stay.
                                    MarcTag t = i.Clone();
                                    t.Code = cmds[2];
                                    mr.AddTag(t);
                                }
                                if (lt.Count > 0)
                                {
                                    mr.Modify = true;
                                }
                            }
                            break;
                        case "SetBLRT":
                            {
                                // A value of '0' leaves the record type or bibliographic level
                                // unchanged.
                                if (cmds[1] != "0")
                                {
                                    mr.RecType = cmds[1];
                                    mr.Modify = true;
                                }

                                if (cmds[2] != "0")
                                {
                                    mr.BibLevel = cmds[2];
                                    mr.Modify = true;
                                }
                            }
                            break;
                        case "Tag001":
                            {
                                mr.Set001();
                            }
                            break;
                        case "ReplaceInd":
                            {
                                List<MarcTag> lt = mr.GetTags(cmds[1]);
                                // The second argument picks indicator 1 or 2; any other value
                                // changes no indicator.
                                int nInd = ToInt(cmds[2], 0);
                                foreach (var i in lt)
                                {
                                    if (nInd == 1)
                                    {
                                        i.Ind1 = cmds[3];
                                    }
                                    else if (nInd == 2)
                                    {
                                        i.Ind2 = cmds[3];
                                    }
                                }
                                if (lt.Count > 0)
                                {
                                    mr.Modify = true;
                                }
                            }
                            break;
                    }

                    // Empty subfields are removed and the record saved only when something
                    // changed, so untouched records are not rewritten.
                    if (mr.IsModify())
                    {
                        mr.RemoveEmptySubtags();
                        mr.SaveRec();
                    }
                }
            }
            // Reports success with the task row's existing RPARAM.
            LTProc.DoneLTP(qltp, 0, "", qltp["RPARAM"]);
        }
        /// <summary>
        /// процедура, перенесенная из Start Task, которая должна выполняться не чаще одного раза в сутки
        /// </summary>
        public void RunOnceDailyProc()
        {
            // The marker is today's OLE Automation date number as a string. A different stored
            // value means the daily work has not run today.
            string proplast = AppData.GetProp("MegaServ.OnceDailyDate", "", 0);
            string propstr = DateTime.Today.ToOADate().ToString();
            if (proplast != propstr)
            {
                //На случай ошибки - пробуем только 1 раз
                AppData.SetProp("MegaServ.OnceDailyDate", propstr, 0);
                try
                {
                    //очистка БД от подтвержденных заявок читателей
                    int days = ToInt(AppData.GetProp("Circulation.StoragePeriodOfReaderOrders", "", 0), 0);
                    // A period of 0 disables the cleanup.
                    if (days > 0)
                    {
                        // Removes state-2 rows with CHSDATE up to today - days + 1. With days 3
                        // and today at 45000, rows at 44998 or earlier are deleted.
                        int rowsCount = conn.Exec($"DELETE FROM BOOKSTATES WHERE STATE=2 AND CHSDATE <= {DateTime.Today.ToOADate() - days + 1}"); // + 1 потому что удаление на следующее утро
                        if (rowsCount > 0)
                        {
                            AppData.Logout($"Удалено читательских заказов - {rowsCount}");
                        }

                    }
                }
                catch (Exception e)
                {
                    AppData.Logout(e.Message);
                }

                // Each step has its own try block, so a failed cleanup does not stop the scheduled
                // script.
                try
                {
                    //выполнение запланированного скрипта
                    string script = AppData.GetProp("MegaServ.OnceDailyScript", "", 0);
                    // The SQL in MegaServ.OnceDailyScript runs as it is, once a day, when IsOn
                    // accepts the value.
                    if (IsOn(script))
                    {
                        conn.ExecScript(script);
                    }
                }
                catch (Exception e)
                {
                    AppData.Logout(e.Message);
                }
            }

        }

        /// <summary>
        /// Brackets each dot-separated part with ']' doubled, so 'dbo.tmp1' becomes '[dbo].[tmp1]'.
        /// Null gives '[]'.
        /// </summary>
        private static string QuoteTableName(string name)
        {
            return string.Join(".", (name ?? "").Split('.').Select(x => "[" + x.Replace("]", "]]") + "]"));
        }

        /// <summary>
        /// Returns the Initial Catalog value, matched case-insensitively: 'Data Source=srv;Initial
        /// Catalog=Lib' gives 'Lib'. It returns an empty string when there is no such entry, and a
        /// Database= keyword is not recognised.
        /// </summary>
        public string GetDbNameFromConnectionString()
        {
            string s = ConnectionString.ToList(";", true, true).Find(x => x.ToLower().StartsWith("initial catalog"));
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            return s.Div2("=", false, false).Trim();
        }
    }
}
