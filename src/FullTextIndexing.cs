/*
 * Builds the full-text index of electronic resources. Each Run first repairs file names, then
 * takes up to 100 MOBJECT rows with MSTATE = 1 and IDT = 1, oldest CRDATE first. For each row it
 * extracts text through FilterReader, splits the text into lowercase words, fills work_res with
 * them and calls dbo.InsertDictRes. Resources held only in the database are copied to a temporary
 * file first and deleted afterwards. Each processed row then gets MSTATE 0 or an error code, which
 * drops it out of the next portion. At the end, IDXFULL entries no longer referenced from IDXFULLX
 * are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data;
using System.Data.SqlClient;

using EPocalipse.IFilter;

using MegaKit;

namespace MegaServ
{
    // Задача, Построение полнотекстовой базы 
    //Полнотекстовая база данных - это IDXFULL, IDXFULLX, IDXFULLF

    class FullTextIndexing
    {
        const int TermLength = 450; //Размер поля для вставки
        /// <summary>
        /// Serves both as the number of MOBJECT rows per Run and as the insert batch size in
        /// TermSetToWorkTable.
        /// </summary>
        const int portion = 100;    // Сколько файлов просматриваем за один подход - портиция

        /// <summary>
        /// Shared between methods: LoadTermsAll fills it, TermSetToWorkTable reads it, and Run
        /// clears it after each resource, so the calls must happen in that order.
        /// </summary>
        SortedSet<string> aTermSet  //Список терминов - SortedSet (без повтаров и отсортированн)
        {
            get;
            set;
        }


        #region Ведущая функция
        /// <summary>
        /// Запуск обоработки - Подготовка портии файлов (100 штук) в папку
        /// </summary>
        public bool Run()
        {
            //Коррекция наименований ЭР
            CorrectEresNames();

            //Получение порции данных
            var rows = QData.Load($"SELECT TOP {portion}  ID_MO,NAME,TYP,SIZ,CRDATE,LINK,MSTATE FROM MOBJECT WHERE MSTATE = 1 AND IDT=1 ORDER BY CRDATE");
            foreach (var row in rows)
            {
                // An empty row makes Run return false right away, skipping the IDXFULL cleanup
                // below.
                if (row.IsEmpty()) return false;   //Обработка закончена!!!
                int idmo = row.AsInt("ID_MO");

                //Удаление старых данных для бух. результата
                QRow.Exec("DELETE FROM IDXFULLX WHERE ID_MO={0}",idmo);

                //Файл на диске или в базе - файлы из базы копируем
                string path = row.AsString("LINK");
                // An empty LINK means the content lives in the ITEM column and must be copied out
                // to a file before FilterReader can open it.
                bool bTempFile = String.IsNullOrEmpty(path);
                if (bTempFile)
                {
                    path = CopyResToTempFile(row);
                    if (String.IsNullOrEmpty(path))
                    {
                        // Copy failures get code 1002. Since the portion query selects only MSTATE
                        // = 1, the row is not picked up again.
                        MarkRes(idmo,1002);
                        continue;
                    }

                }

                try
                {
                    // The whole document's text is read into memory at once. The using block
                    // closes the reader before indexing starts.
                    TextReader tr = new EPocalipse.IFilter.FilterReader(path);

                    string text = "";
                    using (tr)
                    {
                        text = tr.ReadToEnd();
                    }

                    //Бух. результат обработки - пустой файл - только обработан по маркеру 0
                    if (String.IsNullOrEmpty(text))
                    {
                        // A resource with no extractable text is still marked 0, so it leaves the
                        // queue without adding any terms.
                        MarkRes(idmo,0);
                        if (bTempFile) File.Delete(path);
                        continue;
                    }

                    LoadTermsAll(text);
                    AppData.Logout($"FullTextIndexing: {Path.GetFileName(path)}, TertmsCount={aTermSet.Count}");

                    // dbo.InsertDictRes reads work_res, so the table has to be filled first.
                    TermSetToWorkTable(idmo);
                    db.conn.Exec($"dbo.InsertDictRes {idmo}");
                    aTermSet.Clear();
                    AppData.Logout("OK");

                    MarkRes(idmo,0);
                }
                catch (Exception ex)
                {
                    // Any failure in extraction or indexing marks the row 1004 and moves on to the
                    // next row. The temporary file is still deleted below.
                    MarkRes(idmo,1004);
                    AppData.Logout($"FullTextIndexing.{path}: {ex.Message}");
                }

                if (bTempFile) File.Delete(path);
            }

            //Если обработка данных производилась - удаляем Ненужные записи из IDXFULL
            if (rows.Count > 0)
            {
                // Runs only when the portion had rows, and removes terms that no resource
                // references any longer.
                db.conn.Exec("DELETE FROM IDXFULL WHERE IDX_ID NOT IN (SELECT DISTINCT IDX_ID FROM IDXFULLX)");
            }

            //true - Есть еще что обработать!!!!!
            return rows.Count >= portion;
        }

        /// <summary>
        /// Writes the outcome code into MSTATE. Any value other than 1 takes the resource out of
        /// the portion selection in Run.
        /// </summary>
        public void MarkRes(int idmo, int code)
        {
            db.conn.Exec($"UPDATE MOBJECT SET MSTATE={code} WHERE ID_MO={idmo}");           
        }

        /// <summary>
        /// Keeps runs of letters at least 3 characters long, lowercased. For example, "An ant-Hill"
        /// gives {"ant", "hill"}; "An" is too short.
        /// </summary>
        public void LoadTermsAll(String text)
        {
            //Загрузка словарей - все термы - сортируем list и преобразуем его в string

            aTermSet = new SortedSet<string>();
            StringBuilder sb = new StringBuilder();

            // Собираем слова (только буквы) из текста
            foreach (Char c in text)
            {
                if (Char.IsLetter(c))
                {
                    sb.Append(c);

                }
                else
                {
                    // Any non-letter, including digits, ends the current word. Duplicates are
                    // dropped by the SortedSet.
                    if (sb.Length > 2) aTermSet.Add(sb.ToString().ToLower());
                    sb.Clear();
                }
            }

            // Catches a final word that has no delimiter after it.
            if (sb.Length > 2)
            {
                aTermSet.Add(sb.ToString().ToLower());
            }
        }

        /// <summary>
        /// Формирование рабочей таблицы work_res
        /// </summary>
        /// <returns></returns>
        public void TermSetToWorkTable(int idmo)
        {
            // Clears the rows left from the previous resource so that only this resource's terms
            // reach InsertDictRes.
            db.conn.Exec("DELETE FROM work_res");

            StringBuilder sb = new StringBuilder();
            int iCount = 0;

            foreach (var s in aTermSet)
            {
                sb.Append(String.Format("INSERT INTO work_res(TERM) VALUES({0}) ", tt.ToSql(s,true,true)));

                iCount++;
                // Inserts are sent in batches. With portion = 100, a batch is executed once 101
                // statements have been queued, and the remainder is sent after the loop.
                if (iCount > portion)
                {
                    db.conn.Exec(sb.ToString());
                    sb.Clear();
                    iCount = 0;
                }

            }

            //Если последний остаток
            if (iCount > 0)
            {
                db.conn.Exec(sb.ToString());
            }
        }

        /// <summary>
        /// Returns the temporary path NAME.TYP on success, or an empty string on any exception,
        /// which Run turns into code 1002.
        /// </summary>
        public String CopyResToTempFile(QRow qrow)
        {
            String path = $"{Path.GetTempPath()}{qrow["NAME"]}.{qrow["TYP"]}";
            String sql = $"SELECT ITEM FROM MOBJECT WHERE ID_MO = {qrow.AsInt("ID_MO")}";
            int bufferSize = 1024 * 1024 * 100; // 100Mb
            FileStream fileStream = null;
            SqlDataReader reader = null;

            try
            {
                fileStream = File.Create(path);
                // Создаем объект Command.
                SqlCommand cmd = new SqlCommand(sql, db.conn.Connection) { CommandTimeout = 18000 };

                // SequentialAccess streams the blob instead of buffering the whole row, and
                // SingleRow reads at most one record.
                reader = cmd.ExecuteReader(CommandBehavior.SequentialAccess | CommandBehavior.SingleRow);
                if (reader.Read())
                {
                    reader.GetSqlBytes(0).Stream.CopyTo(fileStream,bufferSize);
                    fileStream.Close();
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                //Аварийное закрытие потоков
                if (fileStream != null) fileStream.Close();
                if (reader != null) reader.Close();

                return "";
            }

            return path;
        }

        /// <summary>
        /// Renames linked files whose extension was stored with an underscore. For example, LINK
        /// "report_pdf" with TYP "pdf" becomes "report.pdf". For rows with IDT = 1 it also sets
        /// MSTATE to 1, which queues them for indexing.
        /// </summary>
        public void CorrectEresNames()
        {
            try
            {
                //Скорректируем имена ЭР для форматов CSV, DOC, RTF, XLS
                var rows =
                    QData.Load("SELECT ID_MO, IDT, NAME, TYP, LINK FROM MOBJECT " +
                    "WHERE LINK IS NOT NULL AND LINK NOT LIKE N'%.%'");

                foreach (var row in rows)
                {
                    String src = "_" + row["TYP"];
                    String dst = "." + row["TYP"];
                    String link = row["LINK"];
                    // The suffix check ignores case. Links that do not end in "_" + TYP are left
                    // as they are.
                    if ( link.EndsWith(src, true, System.Globalization.CultureInfo.CurrentCulture))
                    {
                        String newname = link.Substring(0, link.Length - src.Length) + dst;
                        //Если файл загружен, переводим в статус 1(MSTATE)
                        String sql_mstate = (row.AsInt("IDT") == 1 ? ", MSTATE=1" : "");
                        // The file on disk is moved only if the UPDATE changed a row, so the
                        // database and the disk stay in step.
                        if (QRow.Exec($"UPDATE MOBJECT SET LINK={tt.ToSql(newname, true, true)}{sql_mstate} WHERE ID_MO={row.AsInt("ID_MO")}") > 0)
                        {
                            File.Move(link, newname);
                        }
                        AppData.Logout("CorrectEresNames: " + Path.GetFileName(newname));

                    }
                }
            }
            catch (Exception ex)
            {
                // A single exception ends the loop for all remaining rows; it is only logged.
                AppData.Logout("FullTextIndexing.CorrectEresNames: " + ex.Message);
            }
        }

        #endregion
    }
}
