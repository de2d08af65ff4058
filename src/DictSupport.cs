using System;
using System.Collections.Generic;
using System.Linq;
using MegaKit;

namespace MegaServ
{
    //Задача, поддержка словарей 
    /// <summary>
    /// Поддержка словарей - обновление записей в таблице DOCREF, refresh - после загрузки документа в базу, refresh = 1
    /// </summary>
    public class DictSupport
    {
        /// <summary>
        /// Number of documents taken at a time: the flagged DOCREF rows of one Run call, or one
        /// page of UpdateDocRef.
        /// </summary>
        const int Portion = 1000;   //Обрабатываем записей за один подход

        List<TermSet> aTermSet { get; set; }        //Список терминов - SortedSet (без повтаров и отсортированн)

        protected QData qdata { get; set; }   //Данные RUV_DOC

        // Данные для сортировки
        SortDataDef SortData { get; set; } = new SortDataDef();


        /// <summary>
        /// Конструктор - настройка начальных данных, SortedData - сортировочные данные для термов "сорты"
        /// </summary>
        public DictSupport()
        {
            aTermSet = new List<TermSet>();             //Список наборов терминов

        }

        /// <summary>
        /// Обновление
        /// </summary>
        /// <returns></returns>
        public bool Run(bool bOnlyWeb)
        {

            // Dropped first because SELECT INTO must create the table anew on every call.
            QRow.Exec("dbo.DropTable 'tmp_docs'");
            // Lowest DOC_IDs first. RefreshDocRef sets REFRESH=0, so the next call picks up the
            // next batch.
            QRow.Exec("SELECT TOP {0} DOC_ID INTO tmp_docs FROM DOCREF WHERE REFRESH = 1 ORDER BY DOC_ID", Portion);

            var d = QData.Load("SELECT * FROM DOC WHERE DOC_ID IN (SELECT DOC_ID FROM tmp_docs)");
            // Returns false when no document is flagged, which ends the repetition.
            if (d.Count > 0)
            {
                // With bOnlyWeb, dbo.RefreshAllDicts is skipped, but IDXALL and DOCREF are still
                // refreshed.
                if (!bOnlyWeb)
                {
                    AppData.Logout(String.Format("Обновление словарей - {0} документов", d.Count));
                    db.conn.Exec("dbo.RefreshAllDicts");
                    AppData.Logout("OK");
                }

                AppData.Logout(String.Format("Словарь IDXALL: Обновление записей - {0}", d.Count));
                QRow.Exec("dbo.RefreshDictAll");
                RefreshDocRef(d);
                return true;
            }
            else return false;


        }

        /// <summary>
        /// Rewrites the DOCREF row of each document and clears REFRESH in the same statement.
        /// </summary>
        public bool RefreshDocRef(QData qdata)
        {
            AppData.Logout(String.Format("Таблица DOCREF: Обновление записей - {0}", qdata.Count));
            foreach (QRow row in qdata)
            {
                MarcRecord rec = MarcRecord.Load(row);
                QRow sets = new QRow();

                // Сохданяем данные сортировок
                var aSortTerms = SortData.GetSortTerms(rec);
                // Sort terms fill SORT1, SORT2, ... in the order of the SortTag entries in
                // SortDataDef.
                for(int i = 0; i < aSortTerms.Count; i++)
                {
                    sets.Add($"SORT{i+1}", aSortTerms[i]);
                }

                sets.Add("ERES", GetEResTerm(rec));
                sets.Add("DOCTYPE", rec.GetDocType());
                sets.Add("TITLE", tt.Cut(rec.GetDocTitle(), 450, true));

                String sql = String.Format("UPDATE DOCREF SET {0}, REFRESH=0 WHERE DOC_ID={1}", sets.ToUpdateClause(),rec.DocId);
                db.conn.Exec(sql);
            }
            AppData.Logout("OK");
            return true;
        }

        /// <summary>
        /// Определяет статус электронного ресурса - Наличие ЭР - XXX | NULL
        /// </summary>
        /// <param name="rec"></param>
        /// <returns></returns>
        public string GetEResTerm(MarcRecord rec)
        {
            //Значение в 856a - geotar
            String val = rec.GetSubTag("856a");
            // Checks run in order and the first match wins: the 856a value itself, then "url",
            // then "file", otherwise "".
            if (tt.Equ(val, "geotar"))
            {
                return val;
            }

            //Прямая ссылка - без ограничений
            //Значение в 856 $u - только физические полня - не инфомат
            val = rec.GetTags("856").FindAll(x => x.Inds != mf.URT("48", "41")).ConvertAll(x => x.GetSubTag('u')).
                Where(x => tt.IsOn(x)).FirstOrDefault();
            // A non-empty $u in any 856 field whose indicators differ from the mf.URT value gives
            // "url".
            if (!String.IsNullOrEmpty(val)) return "url";   //Прямая ссылка


            //Локально загруженные ЭР
            if (!QRow.IsEmpty("SELECT r.ID_MO FROM DOCRES r JOIN MOBJECT m ON r.ID_MO = m.ID_MO WHERE r.DOC_ID = {0} AND m.IDT = 1", rec.DocId)) return "file";

            // Returns an empty string, not null, when no electronic copy is found.
            return "";
        }

        /// <summary>
        /// Refreshes every DOC row, whatever its REFRESH flag, Portion rows at a time.
        /// </summary>
        public void UpdateDocRef()
        {

            QData  qdata = QData.Load($"SELECT TOP {Portion} * FROM DOC ORDER BY DOC_ID");
            while (qdata.Count > 0)
            {
                RefreshDocRef(qdata);
                // The next page starts after the last DOC_ID of this page. An empty page ends the
                // loop.
                qdata = QData.Load($"SELECT TOP {Portion} * FROM DOC WHERE DOC_ID > { qdata.Last().AsInt("DOC_ID")} ORDER BY DOC_ID");

            }
        }

    }
}
