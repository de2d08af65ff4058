/*
 * Defines sort keys for records. SortDataDef parses an XML definition, read from the property
 * MegaServ.SortData or from DefaultSortData, into SortTag entries, each holding an ordered list of
 * SortItem entries. GetSortTerms then builds one key per SortTag by joining the item values with
 * "/". Numbers are zero-padded so that they sort correctly as text, and each key is lowercased and
 * cut to 450 characters.
 */
using MegaKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace MegaServ
{
    // SortItem - один сорт для заглавия - SortValue
    public class SortItem
    {
        public enum SortFormat
        {
            sfString = 0,   //По строке
            sfInt = 1,      //Числовой формат
            sfPage = 2,     //Количество страниц в книге
        }

        public String Code { get; set; }

        public SortFormat Format { get; set; }

        public int Precision { get; set; }
    }

    // SortTag - набор сортировочных терминов - с определенного тэга
    public class SortTag
    {
        public String Name { get; set; }

        public List<SortItem> ItemList { get; set; } = new List<SortItem>();

        public List<String> Modules { get; set; } = new List<string>();
    }

    public class SortDataDef
    {
        /// <summary>
        /// The built-in definition yields three keys in order: year then title, author then title,
        /// and the 773 subfields for articles.
        /// </summary>
        public const string DefaultSortData = @"
<SortData>
    <SortTag name='году издания'>
        <SortItem code='year' format='int' precision='4' />
        <SortItem code='title' format='string' />
    </SortTag>

    <SortTag name='автору и заглавию'>
        <SortItem code='author' format='string' />
        <SortItem code='title' format='string' />
    </SortTag>
    <SortTag name='статьи' modules='Catalog'>
        <SortItem code='773t' format='string' />
        <SortItem code='773d' format='int' />
        <SortItem code='773g' format='int' />
        <SortItem code='773g' format='page' />
    </SortTag>
</SortData>
";

        public List<SortTag> TagList { get; set; } = new List<SortTag>();

        public SortDataDef()
        {
            Load();
        }

        public void Load()
        {
            String SortData = "";
            try
            {
                // If the property read or the parsing throws, the catch block parses the built-in
                // definition instead.
                SortData = tt.GetProp("MegaServ.SortData", tt.qq(DefaultSortData), -1);
                Parse(SortData);
            }
            catch (Exception ex)
            {
                tt.Logout(ex.Message, "SortDataDef.Load");
                // The fallback is parsed outside any try block, so an error here propagates to the
                // caller.
                Parse(tt.qq(DefaultSortData));
            }
            
        }

        public void Parse(String str)
        {
            XDocument loadedData = XDocument.Parse(str);

            XElement root = loadedData.Element("SortData");
            foreach (var t in root.Descendants("SortTag"))
            {
                SortTag tag = new SortTag();
                TagList.Add(tag);

                tag.Name = tt.Attr(t, "name", "unknown");
                var mod = tt.Attr(t, "modules", "");
                if (tt.IsOn(mod)) tag.Modules = tt.ToList(mod, ",", true, true);

                foreach (var ti in t.Descendants("SortItem"))
                {
                    SortItem tagi = new SortItem();
                    tag.ItemList.Add(tagi);

                    tagi.Code = tt.Attr(ti, "code", "title");
                    var format = tt.Attr(ti, "format","string");
                    // Any format other than "int" or "page", including a missing one, is treated
                    // as a string.
                    if (format == "int") tagi.Format = SortItem.SortFormat.sfInt;
                    else if (format == "page") tagi.Format = SortItem.SortFormat.sfPage;
                    else tagi.Format = SortItem.SortFormat.sfString;
                    tagi.Precision = tt.ToInt(tt.Attr(ti, "precision", "4"));
                    // A missing, zero or negative precision becomes 4.
                    if (tagi.Precision <= 0) tagi.Precision = 4;
                }
            }

        }

        public List<string> GetSortTerms(MarcRecord rec)
        {
            List<string> list = new List<string>();

            // Перебираем все наборы данных по сортиророкам
            foreach (var tag in TagList)
            {
                String term = "";
                // Перебираем все поля для конкретного набора
                foreach (var item in tag.ItemList)
                {
                    String t = "";
                    // The codes year, author and title are handled by name, and their Format is
                    // ignored. Other codes are used only if MarcTag.IsSubtag accepts them; the
                    // rest are skipped.
                    if(item.Code == "year")
                    {
                        t = GetYear(rec);
                        term = tt.Append(term, t, "/");
                        continue;
                    }

                    if(item.Code == "author")
                    {
                        t = new Biblio(rec).GetAuthor(null, false, false, false);
                        term = tt.Append(term, t, "/");
                        continue;
                    }

                    if (item.Code == "title")
                    {
                        t = rec.GetSubTag(mf.TagTitle);
                        term = tt.Append(term, t, "/");
                        continue;
                    }

                    if (MarcTag.IsSubtag(item.Code))
                    {
                        t = rec.GetSubTag(item.Code);
                        if (item.Format == SortItem.SortFormat.sfInt)
                        {
                            int n = tt.TakeInt(t);
                            // The format string is "D0" plus the precision. With precision 4 this
                            // gives "D04", so 7 becomes "0007".
                            t = n.ToString("D0" + item.Precision);
                        }
                        else if (item.Format == SortItem.SortFormat.sfPage)
                        {
                            // Looks for the page marker written first with a Cyrillic "с." and
                            // then with a Latin "c.". If neither is found, the number is taken
                            // from the start of the string.
                            String low = t.ToLower();
                            int i = low.IndexOf("с.");
                            if (i < 0) i = low.IndexOf("c.");
                            if (i < 0) i = 0;
                            int n = tt.TakeInt(low.Substring(i));
                            t = n.ToString("D0" + item.Precision);
                        }
                        term = tt.Append(term, t, "/");
                    }

                }

                // Every SortTag adds exactly one entry, even an empty one, in TagList order.
                // RefreshDocRef writes the i-th entry to column SORT{i+1}.
                list.Add(tt.Left(term, 450).ToLower());

            }

            return list;
        }

        public string GetYear(MarcRecord rec)
        {
            // Collects every subfield selected by mf.URT("260c", "210d"). If there are none, the
            // list holds only "0000".
            var list = rec.GetAllSubTags(mf.URT("260c", "210d"));
            if (list.Count == 0) list.Add("0000");

            var years = list.ConvertAll(x => tt.TakeInt(x));
            years.Sort();
            // The latest year is used. For example, "1998" and "2003" give "2003", padded to 4
            // digits.
            int maxyear = years.Last();

            return maxyear.ToString("D04");
            
        }
    }
}
