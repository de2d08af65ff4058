/*
 * Gathers static helpers for text, numbers and SQL literals; most of them treat a null string as
 * empty instead of throwing. Logout always writes to the console. ErrOut is a replaceable delegate
 * that starts as ErrOutConsole, and GetProp stays null until some code assigns it. ToSql builds
 * literals to splice into SQL text, and ttx forwards ToSql and ToList to tt as string extensions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace MegaKit
{
    /// <summary>
    /// Text and SQL helpers shared by the program.
    /// </summary>
    public static class tt
    {
        public delegate void ErrMsgFunc(string msg, string context);

        public delegate string MPPropFunc(string name, string dVal, int staffId);

        /// <summary>
        /// Callers can assign another handler, and later calls through ErrOut go there.
        /// </summary>
        public static ErrMsgFunc ErrOut = ErrOutConsole;

        public static MPPropFunc GetProp;

        public static void ErrOutConsole(string msg, string context)
        {
            Console.WriteLine($"{DateTime.Now.ToLongTimeString()} {context}: {msg}");
        }

        public static void Logout(string msg, string context = null)
        {
            // A blank context keeps the colon but drops the context, as in "10:15:02 : done".
            Console.WriteLine(IsOn(context) ? $"{DateTime.Now.ToLongTimeString()} {context}: {msg}" : $"{DateTime.Now.ToLongTimeString()} : {msg}");
        }

        /// <summary>
        /// A string literal N'...' with its quotes doubled; null gives NULL (or N'' when bNullAsNull is false).
        /// </summary>
        public static string ToSql(string s, bool bUnicode = true, bool bNullAsNull = true)
        {
            if (s == null && bNullAsNull) return "NULL";
            // Doubling quotes keeps the value in one literal, so O'Brien gives N'O''Brien'.
            return (bUnicode ? "N'" : "'") + (s ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Dates are stored as their OLE Automation number.
        /// </summary>
        public static string ToSql(this DateTime d)
        {
            // Invariant culture keeps a dot before the fraction of the day, as in 45000.5.
            return d.ToOADate().ToString(CultureInfo.InvariantCulture);
        }

        public static int ToInt(string s, int def = 0)
        {
            // Null, blank, "12.5", "1,000" or a value beyond the int range all give def.
            return int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : def;
        }

        public static int ToInt(bool b)
        {
            return b ? 1 : 0;
        }

        public static bool ToBool(int n)
        {
            return n != 0;
        }

        public static double ToDouble(string s)
        {
            // Exponents parse, so "1.5e3" is 1500, but "1,5" gives 0.
            return double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        }

        public static string ToStr(int n, bool bZeroAsEmpty)
        {
            return bZeroAsEmpty && n == 0 ? "" : n.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToStr(this IEnumerable<string> list, string sep)
        {
            return string.Join(sep, list);
        }

        public static List<string> ToList(string s, string sep, bool bTrim, bool bDropEmpty)
        {
            // Splits on the whole sep string; null input yields one empty part unless bDropEmpty
            // removes it.
            IEnumerable<string> parts = (s ?? "").Split(new[] { sep }, StringSplitOptions.None);
            // Trimming runs first, so with both flags "a, ,b" split on "," gives a and b.
            if (bTrim) parts = parts.Select(x => x.Trim());
            if (bDropEmpty) parts = parts.Where(x => x.Length > 0);
            return parts.ToList();
        }

        /// <summary>
        /// The part before the first separator, or the whole string without one.
        /// </summary>
        public static string Div1(this string s, string sep, bool bTrim, bool bIgnoreCase)
        {
            s = s ?? "";
            int i = s.IndexOf(sep, bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            string r = i < 0 ? s : s.Substring(0, i);
            return bTrim ? r.Trim() : r;
        }

        /// <summary>
        /// The part after the first separator, or "" without one.
        /// </summary>
        public static string Div2(this string s, string sep, bool bTrim, bool bIgnoreCase)
        {
            s = s ?? "";
            int i = s.IndexOf(sep, bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            // Only the first separator counts, so "a:b:c" on ":" gives "b:c".
            string r = i < 0 ? "" : s.Substring(i + sep.Length);
            return bTrim ? r.Trim() : r;
        }

        public static bool IsOn(string s)
        {
            // Whitespace counts as off, so IsOn("  ") is false.
            return !string.IsNullOrWhiteSpace(s);
        }

        public static bool IsOff(string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        public static bool IsNumber(string s)
        {
            // A sign, point or space gives false; char.IsDigit also accepts digits of other
            // scripts, which ToInt cannot parse.
            return !string.IsNullOrEmpty(s) && s.All(char.IsDigit);
        }

        public static bool Equ(string a, string b)
        {
            // Null and "" count as equal.
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        public static string Cut(string s, int n, bool bTrim)
        {
            s = s ?? "";
            // Trimming comes first, so Cut("  abc", 2, true) is "ab".
            if (bTrim) s = s.Trim();
            return Left(s, n);
        }

        public static string Left(string s, int n)
        {
            s = s ?? "";
            return s.Length > n ? s.Substring(0, n) : s;
        }

        /// <summary>
        /// Joins the non-empty parts with the separator.
        /// </summary>
        public static string Append(string a, string b, string sep)
        {
            // Append("x", "", ",") is "x"; the separator appears only when both parts have text.
            if (string.IsNullOrEmpty(a)) return b ?? "";
            if (string.IsNullOrEmpty(b)) return a;
            return a + sep + b;
        }

        /// <summary>
        /// The first run of digits, or 0 when there is none.
        /// </summary>
        public static int TakeInt(string s)
        {
            // "abc123def45" gives 123 and "-5" gives 5; a run too long for int gives 0.
            string digits = new string((s ?? "").SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(digits, out int n) ? n : 0;
        }

        public static string qq(string s)
        {
            // Adds no enclosing quotes, so O'Brien becomes O"Brien.
            return (s ?? "").Replace("'", "\"");
        }

        public static string Attr(XElement e, string name, string def)
        {
            // A missing attribute gives def; an attribute with an empty value gives "".
            return e.Attribute(name)?.Value ?? def;
        }

        public static string GetMarcDate()
        {
            // Local time to tenths of a second, in invariant culture.
            return DateTime.Now.ToString("yyyyMMddHHmmss.f", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The extension forms of the helpers that the files also call plainly through using static.
    /// </summary>
    public static class ttx
    {
        public static string ToSql(this string s, bool bUnicode = true, bool bNullAsNull = true)
        {
            return tt.ToSql(s, bUnicode, bNullAsNull);
        }

        public static List<string> ToList(this string s, string sep, bool bTrim, bool bDropEmpty)
        {
            return tt.ToList(s, sep, bTrim, bDropEmpty);
        }
    }
}
