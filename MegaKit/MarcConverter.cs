using System;
using System.Collections.Generic;
using System.Linq;

namespace MegaKit
{
    public class MarcConverter
    {
        // The common fields: MARC21 code, RUSMARC code.
        static readonly string[,] Map =
        {
            { "020a", "010a" }, { "100a", "700a" }, { "700a", "701a" }, { "245a", "200a" }, { "245b", "200e" },
            { "245c", "200f" }, { "250a", "205a" }, { "260a", "210a" }, { "260b", "210c" }, { "260c", "210d" },
            { "300a", "215a" }, { "490a", "225a" }, { "500a", "300a" }, { "650a", "606a" }, { "856u", "856u" },
        };

        // A new record in the other format: leader, 001, 005 and DocId kept, the common fields mapped
        // field by field (each source field gives its own target field).
        public MarcRecord DoConvert(MarcRecord rec, bool fromMarc21)
        {
            int src = fromMarc21 ? 0 : 1, dst = 1 - src;
            var res = new MarcRecord { DocId = rec.DocId, Leader = rec.Leader };
            foreach (string c in new[] { "0010", "0050" })
            {
                foreach (string v in rec.GetAllSubTags(c))
                {
                    res.AddTag(new MarcTag(c.Substring(0, 3)) { Value = v });
                }
            }
            foreach (MarcTag t in rec)
            {
                var made = new Dictionary<string, MarcTag>();
                foreach (MarcSubtag s in t)
                {
                    for (int i = 0; i < Map.GetLength(0); i++)
                    {
                        if (Map[i, src] != t.Code + s.Code) continue;
                        string tag = Map[i, dst].Substring(0, 3);
                        if (!made.TryGetValue(tag, out MarcTag nt))
                        {
                            // Indicators are kept only where the tag stays the same (856).
                            nt = tag == t.Code ? new MarcTag(tag, t.Ind1, t.Ind2) : new MarcTag(tag);
                            made[tag] = nt;
                        }
                        nt.Subs.Add(new MarcSubtag(Map[i, dst].Substring(3), s.Val));
                    }
                }
                foreach (MarcTag nt in made.Values)
                {
                    res.AddTag(nt);
                }
            }
            return res;
        }
    }

    public class Biblio
    {
        readonly MarcRecord rec;

        public Biblio(MarcRecord rec)
        {
            this.rec = rec;
        }

        // The main author, else the first added one. code: a subfield code such as "110a" to take
        // instead; all: every author joined with "; "; dates and role append 100d/100e (700f/7004).
        public string GetAuthor(string code, bool all, bool dates, bool role)
        {
            var codes = code != null ? new[] { code } : new[] { mf.URT("100a", "700a"), mf.URT("700a", "701a") };
            var names = new List<string>();
            foreach (string c in codes)
            {
                foreach (MarcTag t in rec.GetTags(c.Substring(0, 3)))
                {
                    string name = t.GetSubTag(c[3]);
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (dates) name = tt.Append(name, t.GetSubTag(mf.URT("d", "f")), ", ");
                    if (role) name = tt.Append(name, t.GetSubTag(mf.URT("e", "4")), ", ");
                    if (!all) return name;
                    names.Add(name);
                }
            }
            return string.Join("; ", names);
        }
    }
}
