/*
 * Checks MarcRecord against one fixed MARC21 item in the internal document form: conversion to ISO
 * 2709 and back, recounting lengths for UTF-8, change tracking on subfields, and conversion to
 * RUSMARC through MarcConverter. Every test builds its record from the same Item string.
 */
using System.Linq;
using System.Text;
using MegaKit;
using Xunit;

namespace MegaServ.Tests
{
    public class MarcTests
    {
        /// <summary>
        /// F and S are the ISO 2709 field terminator and subfield delimiter; Item is a 24-character
        /// leader followed by fields, each led by F and written as tag, indicators, then subfields,
        /// except 001, which has no indicators.
        /// </summary>
        const string F = "\u001e", S = "\u001f";
        const string Item = "00000nam  2200000   4500" + F + "001id1" + F + "10010" + S + "aTolstoy" +
            F + "24510" + S + "aВойна и мир" + S + "bроман" + S + "cЛ. Толстой" + F + "7001 " + S + "aPeter" +
            F + "7001 " + S + "aPaul" + F + "85640" + S + "uhttp://x" + F + "950  " + S + "aлок";

        public MarcTests()
        {
            // xUnit builds a new instance per test, so each test gets its own fresh database with
            // the shared connection pointed at it.
            new TestDb().Use();
        }

        [Fact]
        public void IsoRoundTripKeepsFieldsAndDropsLocalWithoutTrail()
        {
            var rec = new MarcRecord(Item);
            // With true, local field 950 is kept; the leader then holds the total length in its
            // first five characters and the base address of data at 12–16.
            string iso = rec.DocToMarc(true);
            Assert.Equal(iso.Length, int.Parse(iso.Substring(0, 5)));
            int bas = int.Parse(iso.Substring(12, 5));
            // The character just before the base address must be the field terminator that closes
            // the directory.
            Assert.Equal(F, iso.Substring(bas - 1, 1));
            Assert.Equal("22", iso.Substring(10, 2));
            Assert.Equal("4500", iso.Substring(20, 4));
            Assert.EndsWith("\u001d", iso);
            // Reading the ISO form back restores everything after the leader exactly; only the
            // leader itself differs, since lengths are filled in.
            Assert.Equal(Item.Substring(24), MarcRecord.MarcToDocItem(iso).Substring(24));

            // With false, local field 950 is left out, while indicators, subfields and repeated
            // 700 fields survive the round trip.
            var back = new MarcRecord(MarcRecord.MarcToDocItem(rec.DocToMarc(false)));
            Assert.Empty(back.GetTags("950"));
            Assert.Equal("10", back.GetTags("245")[0].Inds);
            Assert.Equal("роман", back.GetSubTag("245b"));
            // The control field 001 is read through subfield code "0", as "0010".
            Assert.Equal("id1", back.GetSubTag("0010"));
            Assert.Equal(new[] { "Peter", "Paul" }, back.GetAllSubTags("700a"));
            // The doc type comes from leader positions 6–7, here "am".
            Assert.Equal("am", back.GetDocType());
        }

        [Fact]
        public void Utf8RecountsLengthsInBytesAndBack()
        {
            string iso = new MarcRecord(Item).DocToMarc(false);
            string utf = MarcRecord.ToUTF8(iso);
            Assert.Equal(Encoding.UTF8.GetByteCount(utf), int.Parse(utf.Substring(0, 5)));
            // Directory entry of 245: "245" + length(4) + start(5), the length now in bytes.
            int d = Enumerable.Range(0, 8).Select(i => 24 + 12 * i).First(i => utf.Substring(i, 3) == "245");
            // The expected body of 245 is its indicators, subfields and closing terminator; its
            // Cyrillic letters take two bytes each in UTF-8, so its byte count exceeds its
            // character count.
            string f245 = "10" + S + "aВойна и мир" + S + "bроман" + S + "cЛ. Толстой" + F;
            Assert.Equal(Encoding.UTF8.GetByteCount(f245), int.Parse(utf.Substring(d + 3, 4)));
            // The recounted lengths make the strings differ, and FromUTF8 turns them back into the
            // exact original.
            Assert.NotEqual(iso, utf);
            Assert.Equal(iso, MarcRecord.FromUTF8(utf));
        }

        [Fact]
        public void IsModifyOnlyAfterRealChange()
        {
            var rec = new MarcRecord(Item);
            var s = rec.GetMarcSubTag("245a");
            // Setting the value it already holds does not mark the subfield or its record as
            // modified; only a differing value does.
            s.Set("Война и мир");
            Assert.False(s.IsModify());
            Assert.False(rec.IsModify());
            s.Set("Анна Каренина");
            Assert.True(s.IsModify());
            Assert.True(rec.IsModify());
            Assert.Equal("Анна Каренина", rec.GetDocTitle());
        }

        [Fact]
        public void ConvertsMarc21ToRusmarc()
        {
            var src = new MarcRecord(Item) { DocId = 7 };
            // Biblio takes the author from 100a while a 100 field exists.
            Assert.Equal("Tolstoy", new Biblio(src).GetAuthor(null, false, false, false));
            var rus = new MarcConverter().DoConvert(src, true);
            Assert.Equal(7, rus.DocId);
            Assert.Equal("id1", rus.GetSubTag("0010"));
            // In the RUSMARC result the main author lands in 700 and the two added authors in 701,
            // title 245 becomes a single 200 with the statement of responsibility in 200f, 856
            // keeps its indicators, and 950 is dropped.
            Assert.Equal("Tolstoy", rus.GetSubTag("700a"));
            Assert.Equal(2, rus.GetTags("701").Count);
            Assert.Single(rus.GetTags("200"));
            Assert.Equal("Л. Толстой", rus.GetSubTag("200f"));
            Assert.Equal("40", rus.GetTags("856")[0].Inds);
            Assert.Empty(rus.GetTags("245"));
            Assert.Empty(rus.GetTags("950"));
            Assert.Equal("am", rus.GetDocType());
            // Without a 100 field the author falls back to the first 700a.
            src.DeleteTags("100");
            Assert.Equal("Peter", new Biblio(src).GetAuthor(null, false, false, false));
        }
    }
}
