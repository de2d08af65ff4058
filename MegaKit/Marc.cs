/*
 * Holds a MARC record in memory as a 24-character leader plus an ordered list of fields, each
 * either a control field with a plain value or a field with indicators and coded subfields. It
 * reads and writes the DOC.ITEM text form, in which each field is tag plus data after a 0x1E and
 * subfields follow 0x1F. It also builds and reads ISO 2709 exchange records. Codes are strings: a
 * three-digit tag plus one subfield character, as in "200a". Subfields and fields keep their own
 * change flags, and the record keeps Modify. IsModify combines them, and SaveRec writes the DOC
 * row and clears them all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace MegaKit
{
    /// <summary>
    /// One subfield: a one-character code and a value that is never null, with a flag that records
    /// a real change made through Set.
    /// </summary>
    public class MarcSubtag
    {
        /// <summary>
        /// Set raises this flag and ClearModify drops it after a save; values added at construction
        /// or through Subs start unflagged.
        /// </summary>
        bool modified;

        internal MarcSubtag(string code, string val)
        {
            Code = code;
            // Storing null as "" lets the empty checks in RemoveEmptyTags and RemoveEmptySubtags
            // read Val.Length without a null test.
            Val = val ?? "";
        }

        public string Code { get; private set; }
        public string Val { get; private set; }

        public void Set(string val)
        {
            val = val ?? "";
            // Writing the same value again leaves the flag unchanged, so a record that is
            // rewritten with identical data stays unmodified.
            if (val == Val) return;
            Val = val;
            modified = true;
        }

        public bool IsModify()
        {
            return modified;
        }

        internal void ClearModify()
        {
            modified = false;
        }
    }

    /// <summary>
    /// One field: tag code, two one-character indicators, and either subfields in Subs or, for
    /// control tags, Value.
    /// </summary>
    public class MarcTag : IEnumerable<MarcSubtag>
    {
        string code, ind1 = " ", ind2 = " ";
        bool modified;
        /// <summary>
        /// MarcRecord's parser, AddSubTag and MarcConverter append to this list directly, which
        /// does not raise the field's own flag.
        /// </summary>
        internal readonly List<MarcSubtag> Subs = new List<MarcSubtag>();

        internal MarcTag(string code, string ind1 = " ", string ind2 = " ")
        {
            this.code = code;
            // Indicators are normalized at once, so Ind1 and Ind2 always hold exactly one
            // character.
            this.ind1 = Ind(ind1);
            this.ind2 = Ind(ind2);
        }

        public string Code
        {
            get { return code; }
            // Only a real change of tag raises the flag, as with the indicator setters below.
            set { if (value != code) { code = value; modified = true; } }
        }

        public string Ind1
        {
            get { return ind1; }
            set { value = Ind(value); if (value != ind1) { ind1 = value; modified = true; } }
        }

        public string Ind2
        {
            get { return ind2; }
            set { value = Ind(value); if (value != ind2) { ind2 = value; modified = true; } }
        }

        /// <summary>
        /// Always two characters, because each indicator is normalized to one. FieldData writes
        /// them in front of the subfields.
        /// </summary>
        public string Inds
        {
            get { return ind1 + ind2; }
        }

        // The value of a control field (001-009).
        internal string Value { get; set; } = "";

        internal bool IsControl
        {
            get { return IsControlTag(code); }
        }

        static string Ind(string s)
        {
            // A null or empty indicator becomes a blank, and a longer string keeps only its first
            // character: "ab" gives "a".
            return string.IsNullOrEmpty(s) ? " " : s.Substring(0, 1);
        }

        public string GetSubTag(char c)
        {
            // Returns the first subfield whose code starts with c. If there is none, the result is
            // "", so a missing subfield and an empty one look the same.
            var s = Subs.Find(x => x.Code[0] == c);
            return s == null ? "" : s.Val;
        }

        public string GetSubTag(string c)
        {
            // Takes the last character of a full code, so "200a" and "a" both look up subfield a.
            return string.IsNullOrEmpty(c) ? "" : GetSubTag(c[c.Length - 1]);
        }

        public MarcTag Clone()
        {
            // Copies the tag, indicators, value and each subfield into new objects, so the copy
            // shares nothing with this field. Its change flags start cleared.
            var t = new MarcTag(code, ind1, ind2) { Value = Value };
            t.Subs.AddRange(Subs.Select(x => new MarcSubtag(x.Code, x.Val)));
            return t;
        }

        internal bool IsModify()
        {
            // A field counts as changed when its tag or indicators changed or any of its subfields
            // did.
            return modified || Subs.Any(x => x.IsModify());
        }

        internal void ClearModify()
        {
            modified = false;
            Subs.ForEach(x => x.ClearModify());
        }

        public IEnumerator<MarcSubtag> GetEnumerator()
        {
            return Subs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        static bool Digits(string s, int n)
        {
            // Checks only the first n characters, so "0010" passes for n = 3; a null or shorter
            // string fails.
            return s != null && s.Length >= n && s.Take(n).All(c => c >= '0' && c <= '9');
        }

        public static bool IsTag(string s)
        {
            // Exactly three digits: "200" passes, "20a" and "2000" fail.
            return s != null && s.Length == 3 && Digits(s, 3);
        }

        public static bool IsSubtag(string s)
        {
            // Three digits and an ASCII letter or digit: "200a" and "7004" pass, "200" fails.
            return s != null && s.Length == 4 && Digits(s, 3) && char.IsAsciiLetterOrDigit(s[3]);
        }

        public static bool IsControlTag(string s)
        {
            // Any string of at least three characters that starts with "00" and whose first three
            // are digits, so both "001" and "0010" are control codes; null gives false.
            return Digits(s, 3) && s.StartsWith("00");
        }

        // "461200a": subfield a of field 200 embedded in link field 461.
        public static bool IsLinkSubTag(string s)
        {
            // Seven characters: a three-digit link tag followed by a four-character subfield code.
            return s != null && s.Length == 7 && IsTag(s.Substring(0, 3)) && IsSubtag(s.Substring(3));
        }
    }

    /// <summary>
    /// Whole record: the leader, fields kept in insertion or tag order, the DOC row id, and the
    /// record-level change flag.
    /// </summary>
    public class MarcRecord : IEnumerable<MarcTag>
    {
        /// <summary>
        /// The field terminator, subfield delimiter and record terminator of ISO 2709, used in both
        /// the DOC.ITEM and the exchange forms.
        /// </summary>
        const char FT = (char)0x1E, SF = (char)0x1F, RT = (char)0x1D;
        /// <summary>
        /// A new record starts from the template leader with blank record type and bibliographic
        /// level.
        /// </summary>
        string leader = NewLeader(" ", " ");
        readonly List<MarcTag> tags = new List<MarcTag>();

        public int DocId { get; set; }
        /// <summary>
        /// Raised by structural changes such as adding or deleting fields or subfields and by
        /// control value edits; subfield value edits are tracked in the subfields instead.
        /// </summary>
        public bool Modify { get; set; }

        public MarcRecord()
        {
        }

        // Reads the DOC.ITEM text: leader, then CHAR(30) + tag + value or indicators and subfields.
        public MarcRecord(string item)
        {
            // Null or empty text gives an empty record with the default leader.
            if (string.IsNullOrEmpty(item)) return;
            string[] parts = item.Split(FT);
            // The leader is padded or cut to 24 characters, so the fixed-position reads of RecType
            // and BibLevel cannot run past its end.
            leader = parts[0].PadRight(24).Substring(0, 24);
            foreach (string p in parts.Skip(1))
            {
                // Fragments shorter than a tag are skipped, for example the empty one that two
                // adjacent 0x1E separators produce.
                if (p.Length < 3) continue;
                var t = new MarcTag(p.Substring(0, 3));
                if (t.IsControl)
                {
                    t.Value = p.Substring(3);
                }
                else
                {
                    string d = p.Substring(3);
                    // Text before the first 0x1F holds the indicators, padded to two: "1" gives "1
                    // ". For example, "200" + "1 " + 0x1F + "aTitle" gives tag 200, indicators "1
                    // " and subfield a "Title".
                    string inds = d.Split(SF)[0].PadRight(2);
                    // The field is created again with its indicators instead of setting Ind1 and
                    // Ind2, which would mark a freshly read field as modified.
                    t = new MarcTag(t.Code, inds.Substring(0, 1), inds.Substring(1, 1));
                    foreach (string s in d.Split(SF).Skip(1))
                    {
                        // Empty segments between two delimiters are dropped. A one-character
                        // segment gives a subfield with an empty value.
                        if (s.Length > 0) t.Subs.Add(new MarcSubtag(s.Substring(0, 1), s.Substring(1)));
                    }
                }
                tags.Add(t);
            }
        }

        public string RecType
        {
            get { return leader.Substring(6, 1); }
            // Leader position 6. SetChar keeps the leader at 24 characters.
            set { leader = SetChar(leader, 6, value); }
        }

        public string BibLevel
        {
            get { return leader.Substring(7, 1); }
            // Leader position 7.
            set { leader = SetChar(leader, 7, value); }
        }

        static string SetChar(string s, int i, string v)
        {
            // Replaces one character. A null or empty value writes a blank, and only the first
            // character of a longer value is used.
            return s.Substring(0, i) + (string.IsNullOrEmpty(v) ? " " : v.Substring(0, 1)) + s.Substring(i + 1);
        }

        static string NewLeader(string rt, string bl)
        {
            // The template fixes every leader position except 6 and 7, which take the given
            // values.
            return SetChar(SetChar("00000n    2200000   4500", 6, rt), 7, bl);
        }

        internal string Leader
        {
            get { return leader; }
            // Any assigned leader is padded or cut to 24 characters, the same rule the parser
            // uses.
            set { leader = (value ?? "").PadRight(24).Substring(0, 24); }
        }

        public static MarcRecord Load(QRow row)
        {
            return new MarcRecord(row["ITEM"]) { DocId = row.AsInt("DOC_ID") };
        }

        public static MarcRecord Load(int docId)
        {
            QRow row = QRow.Load("SELECT * FROM DOC WHERE DOC_ID=@id", new SqlParameter("@id", (object)docId));
            // A DOC_ID with no row gives an empty record whose DocId is 0, so a later SaveRec
            // inserts a new document instead of updating.
            return row.IsEmpty() ? new MarcRecord() : Load(row);
        }

        /// <summary>
        /// Updates the DOC row when DocId is set, otherwise takes a new id and inserts. Then it
        /// flags the document in DOCREF and clears all change flags.
        /// </summary>
        public void SaveRec()
        {
            var conn = db.conn;
            if (DocId > 0)
            {
                conn.ExecWithParam("UPDATE DOC SET RECTYPE=@rt, BIBLEVEL=@bl, ITEM=@item WHERE DOC_ID=@id", Params());
            }
            else
            {
                // Raises the DOC_ID counter in DBRES and returns the value before the raise. With
                // IRES at 41, the counter becomes 42 and the new id is 41.
                int id = conn.GetInt("DECLARE @id int UPDATE DBRES SET @id = IRES = IRES + 1 WHERE NAME = 'DOC_ID' SELECT @id - 1");
                DocId = id;
                conn.ExecWithParam("INSERT INTO DOC(DOC_ID, RECTYPE, BIBLEVEL, ITEM) VALUES(@id, @rt, @bl, @item)", Params());
            }
            // Sets REFRESH to 1 on the document's DOCREF row, or creates that row when it does not
            // exist.
            conn.ExecWithParam("IF EXISTS(SELECT DOC_ID FROM DOCREF WHERE DOC_ID=@id) UPDATE DOCREF SET REFRESH=1 WHERE DOC_ID=@id " +
                "ELSE INSERT INTO DOCREF(DOC_ID, REFRESH) VALUES(@id, 1)", new SqlParameter("@id", (object)DocId));
            // Flags are cleared only after every statement has run; an exception above leaves the
            // record marked as modified.
            Modify = false;
            tags.ForEach(x => x.ClearModify());
        }

        SqlParameter[] Params()
        {
            // Serializes the record at call time, so each save stores the current fields.
            return new[] { new SqlParameter("@id", (object)DocId), new SqlParameter("@rt", RecType),
                new SqlParameter("@bl", BibLevel), new SqlParameter("@item", Unparse()) };
        }

        public string Unparse()
        {
            // The inverse of the parsing constructor: the leader, then for each field a 0x1E, the
            // tag and its data, with no terminator at the end.
            var sb = new StringBuilder(leader);
            foreach (var t in tags)
            {
                sb.Append(FT).Append(t.Code).Append(FieldData(t));
            }
            return sb.ToString();
        }

        // The field as stored after the tag: the value, or the indicators and subfields.
        static string FieldData(MarcTag t)
        {
            if (t.IsControl) return t.Value ?? "";
            // Indicators first, then each subfield as 0x1F, code and value, in the order stored.
            var sb = new StringBuilder(t.Inds);
            foreach (var s in t.Subs)
            {
                sb.Append(SF).Append(s.Code).Append(s.Val);
            }
            return sb.ToString();
        }

        public bool IsModify()
        {
            return Modify || tags.Any(x => x.IsModify());
        }

        public bool IsEmpty()
        {
            // Counts fields only; a record that has a leader but no fields is empty.
            return tags.Count == 0;
        }

        public IEnumerator<MarcTag> GetEnumerator()
        {
            return tags.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        static string Tag(string code)
        {
            // The code must have at least three characters.
            return code.Substring(0, 3);
        }

        public List<MarcTag> GetTags(string tag)
        {
            // Matches the tag exactly and keeps record order.
            return tags.FindAll(x => x.Code == tag);
        }

        public List<MarcSubtag> GetMarcSubTags(string code)
        {
            if (MarcTag.IsControlTag(code)) return new List<MarcSubtag>();
            // Control codes have no subfields, so they give an empty list. Otherwise it collects
            // every subfield whose code equals the rest of the code, across all fields with the
            // tag: "200a" matches subfield a of each 200.
            return GetTags(Tag(code)).SelectMany(t => t.Subs.Where(s => s.Code == code.Substring(3))).ToList();
        }

        public MarcSubtag GetMarcSubTag(string code)
        {
            return GetMarcSubTags(code).FirstOrDefault();
        }

        public List<string> GetAllSubTags(string code)
        {
            // For a control code, returns the values of all fields with that tag, one per field.
            if (MarcTag.IsControlTag(code)) return GetTags(Tag(code)).ConvertAll(x => x.Value);
            return GetMarcSubTags(code).ConvertAll(x => x.Val);
        }

        public string GetSubTag(string code)
        {
            // The first value in record order, or "" when there is none.
            return GetAllSubTags(code).FirstOrDefault() ?? "";
        }

        // Subfields of the field embedded by $1 in a RUSMARC link field: "461200a".
        public List<MarcSubtag> GetAllLinkedMarcSubTags(string linkCode)
        {
            // A $1 subfield opens an embedded field whose tag is the first three characters of its
            // value. Later subfields count only while that embedded tag is the one requested. For
            // "461200a", in 461 $1 200... $a X $1 700... $a Y, only X is returned.
            var res = new List<MarcSubtag>();
            string inner = linkCode.Substring(3, 3), sub = linkCode.Substring(6, 1);
            foreach (var t in GetTags(Tag(linkCode)))
            {
                // The embedded tag starts empty for each link field, so subfields before the first
                // $1 never match.
                string cur = "";
                foreach (var s in t.Subs)
                {
                    if (s.Code == "1") cur = s.Val.Length >= 3 ? s.Val.Substring(0, 3) : "";
                    else if (cur == inner && s.Code == sub) res.Add(s);
                }
            }
            return res;
        }

        /// <summary>
        /// Overwrites the first matching value, or creates the field or subfield when none exists.
        /// </summary>
        public void SetSubTag(string code, string val)
        {
            val = val ?? "";
            if (MarcTag.IsControlTag(code))
            {
                var t = GetTags(Tag(code)).FirstOrDefault();
                if (t == null) AddTag(new MarcTag(Tag(code)) { Value = val });
                else if (t.Value != val) { t.Value = val; Modify = true; }
                return;
            }
            var s = GetMarcSubTag(code);
            // The subfield's own flag records the change; the record flag is raised only when a
            // new subfield is added.
            if (s != null) s.Set(val);
            else AddSubTag(code, val);
        }

        public void AddSubTag(string code, string val)
        {
            // Control codes always add a new field, even when one with the tag exists.
            if (MarcTag.IsControlTag(code))
            {
                AddTag(new MarcTag(Tag(code)) { Value = val ?? "" });
                return;
            }
            var t = GetTags(Tag(code)).FirstOrDefault();
            // Appends to the first field with the tag and creates that field only when the record
            // has none.
            if (t == null) AddTag(t = new MarcTag(Tag(code)));
            // Only the fourth character becomes the subfield code.
            t.Subs.Add(new MarcSubtag(code.Substring(3, 1), val));
            Modify = true;
        }

        public MarcSubtag DeleteSubTag(string code)
        {
            var s = GetMarcSubTag(code);
            if (s != null)
            {
                // Removal is by reference, so only the field that holds this subfield changes.
                GetTags(Tag(code)).ForEach(t => t.Subs.Remove(s));
                Modify = true;
            }
            // Returns the removed subfield, or null when nothing matched.
            return s;
        }

        public void DeleteAllSubTags(string code)
        {
            // Each pass searches again from the first field, so every matching subfield goes.
            while (DeleteSubTag(code) != null) { }
        }

        // Inserts the field after the last field whose tag is not greater.
        public void AddTag(MarcTag tag)
        {
            // The insert follows the last field whose tag is not greater, by ordinal comparison;
            // with none, FindLastIndex gives -1 and the field goes first. With 100, 200, 200, 300,
            // a new 200 lands at index 3.
            int i = tags.FindLastIndex(x => string.CompareOrdinal(x.Code, tag.Code) <= 0);
            tags.Insert(i + 1, tag);
            Modify = true;
        }

        public void DeleteTags(string tag)
        {
            if (tags.RemoveAll(x => x.Code == tag) > 0) Modify = true;
        }

        public void RemoveEmptyTags()
        {
            // Fields with no subfields also go, because All is true on an empty list.
            int n = tags.RemoveAll(t => t.IsControl ? string.IsNullOrEmpty(t.Value) : t.Subs.All(s => s.Val.Length == 0));
            if (n > 0) Modify = true;
        }

        public void RemoveEmptySubtags()
        {
            foreach (var t in tags)
            {
                if (t.Subs.RemoveAll(s => s.Val.Length == 0) > 0) Modify = true;
            }
        }

        public void SortTags()
        {
            // OrderBy is a stable sort, so fields with the same tag keep their relative order.
            // This reorder does not raise Modify.
            var sorted = tags.OrderBy(x => x.Code, StringComparer.Ordinal).ToList();
            tags.Clear();
            tags.AddRange(sorted);
        }

        public void Set000()
        {
            // Resets every leader position to the template but keeps the record type and
            // bibliographic level.
            leader = NewLeader(RecType, BibLevel);
            Modify = true;
        }

        public void Set001()
        {
            // Only a blank 001 gets a value, so an existing control number is never replaced. The
            // "N" format gives 32 hex digits with no hyphens.
            if (string.IsNullOrWhiteSpace(GetSubTag("0010"))) SetSubTag("0010", Guid.NewGuid().ToString("N"));
        }

        public string GetDocType()
        {
            return RecType + BibLevel;
        }

        public string GetDocTitle()
        {
            return GetSubTag(mf.TagTitle);
        }

        // ISO 2709 record; lengths count characters; local 9xx fields only with withTrail.
        public string DocToMarc(bool withTrail)
        {
            // Each directory entry is 12 characters: tag, field length as 4 digits, and start
            // offset as 5 digits from the data base.
            var dir = new StringBuilder();
            var data = new StringBuilder();
            foreach (var t in tags.Where(x => withTrail || !x.Code.StartsWith("9")))
            {
                // The length includes the field's terminator. Data "1 " + 0x1F + "aAb" is 6
                // characters, so with the terminator it is 7 and the entry reads "200000700000"
                // when it is the first field.
                string f = FieldData(t) + FT;
                dir.Append(t.Code).Append(f.Length.ToString("D4")).Append(data.Length.ToString("D5"));
                data.Append(f);
            }
            return Build(leader, dir.ToString(), data.ToString());
        }

        static string Build(string ldr, string dir, string data)
        {
            // Base address = 24 leader characters + directory + its 0x1E. Total adds the data and
            // the final 0x1D. One 7-character field gives a base of 37 and a total of 45.
            int bas = 24 + dir.Length + 1;
            int total = bas + data.Length + 1;
            return BuildLeader(ldr, total, bas) + dir + FT + data + RT;
        }

        static string BuildLeader(string ldr, int total, int bas)
        {
            ldr = ldr.PadRight(24);
            // Writes the record length at positions 0–4 and the base at 12–16, keeps 5–9 and 17–19
            // from the old leader, and fixes 10–11 and 20–23.
            return total.ToString("D5") + ldr.Substring(5, 5) + "22" + bas.ToString("D5") + ldr.Substring(17, 3) + "4500";
        }

        public static string ToUTF8(string iso)
        {
            // Measures fields in UTF-8 bytes, so a Cyrillic letter counts 2 where FromUTF8 counts
            // 1.
            return Recount(iso, s => Encoding.UTF8.GetByteCount(s));
        }

        public static string FromUTF8(string iso)
        {
            return Recount(iso, s => s.Length);
        }

        // Rebuilds leader and directory, finding the fields by the separators and measuring them with len.
        static string Recount(string iso, Func<string, int> len)
        {
            // Fields are located by their separators rather than the old directory, so lengths
            // that are wrong in either unit do not matter here.
            var fields = Split(iso, out string ldr, out List<string> tagList);
            var dir = new StringBuilder();
            int pos = 0;
            for (int i = 0; i < fields.Count; i++)
            {
                int n = len(fields[i]);
                dir.Append(tagList[i]).Append(n.ToString("D4")).Append(pos.ToString("D5"));
                pos += n;
            }
            string d = dir.ToString();
            int bas = 24 + d.Length + 1;
            return BuildLeader(ldr, bas + pos + 1, bas) + d + FT + string.Concat(fields) + RT;
        }

        // The position of the 0x1E that ends the directory of an ISO 2709 record.
        static int DirEnd(string iso)
        {
            // The search starts after the leader, or at the end of shorter text. With no 0x1E
            // found, it throws.
            int dirEnd = iso.IndexOf(FT, Math.Min(24, iso.Length));
            if (dirEnd < 0) throw new FormatException("Wrong MARC Format. No directory end.");
            return dirEnd;
        }

        // The fields of an ISO 2709 record (each with its 0x1E) found by separators; tags from the directory.
        static List<string> Split(string iso, out string ldr, out List<string> tagList)
        {
            ldr = iso.Length >= 24 ? iso.Substring(0, 24) : iso.PadRight(24);
            int dirEnd = DirEnd(iso);
            string dir = iso.Substring(24, dirEnd - 24);
            tagList = new List<string>();
            // Only the tag of each complete 12-character entry is kept; lengths and offsets are
            // ignored.
            for (int i = 0; i + 12 <= dir.Length; i += 12) tagList.Add(dir.Substring(i, 3));
            var fields = new List<string>();
            int p = dirEnd + 1;
            // Stops once there are as many fields as directory entries, at the end of the text, or
            // at the record terminator.
            while (fields.Count < tagList.Count && p < iso.Length && iso[p] != RT)
            {
                int e = iso.IndexOf(FT, p);
                if (e < 0)
                {
                    // A last field that lacks its 0x1E gets one, so every field in the list ends
                    // with the terminator.
                    fields.Add(iso.Substring(p).TrimEnd(RT) + FT);
                    break;
                }
                fields.Add(iso.Substring(p, e - p + 1));
                p = e + 1;
            }
            // Cuts the tag list to the number of fields found, so Recount pairs each tag with one
            // field and drops entries that have no data.
            tagList = tagList.GetRange(0, fields.Count);
            return fields;
        }

        // The DOC.ITEM text of an ISO 2709 record, read by its directory (lengths in characters).
        public static string MarcToDocItem(string iso)
        {
            int dirEnd = DirEnd(iso);
            // Falls back to the position after the directory when the base read from leader
            // positions 12–16 is not positive.
            int bas = tt.ToInt(iso.Substring(12, 5), 0);
            if (bas <= 0) bas = dirEnd + 1;
            var sb = new StringBuilder(iso.Substring(0, 24));
            for (int i = 24; i + 12 <= dirEnd; i += 12)
            {
                int len = tt.ToInt(iso.Substring(i + 3, 4), 0), start = bas + tt.ToInt(iso.Substring(i + 7, 5), 0);
                // An entry whose start lies past the end of the text ends the loop, and the
                // entries after it are dropped.
                if (start >= iso.Length) break;
                // The length is clipped to the remaining text, and the terminators are trimmed,
                // since DOC.ITEM marks fields only by a leading 0x1E.
                string f = iso.Substring(start, Math.Min(len, iso.Length - start)).TrimEnd(RT).TrimEnd(FT);
                sb.Append(FT).Append(iso, i, 3).Append(f);
            }
            return sb.ToString();
        }
    }
}
