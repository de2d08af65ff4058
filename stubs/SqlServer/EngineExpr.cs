// Stand-in for Microsoft SQL Server: the T-SQL engine's expressions, conversions and comparisons.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServer
{
    public partial class Session
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Dictionary<string, Regex> likes = new Dictionary<string, Regex>();
        // Per statement: column bindings and the results of subqueries that do not refer to outer rows.
        readonly Dictionary<TSqlFragment, object> cache = new Dictionary<TSqlFragment, object>();
        int minDepth = int.MaxValue;

        object Eval(ScalarExpression e, Ctx c)
        {
            switch (e)
            {
                case IntegerLiteral il:
                    long l = long.Parse(il.Value, Inv);
                    return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                case NumericLiteral _: case RealLiteral _:
                    return double.Parse(((Literal)e).Value, Inv);
                case StringLiteral sl:
                    return sl.Value;
                case NullLiteral _:
                    return null;
                case VariableReference vr:
                    return GetVar(c.Scope, vr.Name).Val;
                case ColumnReferenceExpression cr:
                    var r = Resolve(cr, c);
                    var x = c;
                    for (int i = 0; i < r.Up; i++)
                        x = x.Outer;
                    return x.Row[r.Idx];
                case ParenthesisExpression p:
                    return Eval(p.Expression, c);
                case UnaryExpression u:
                    object v = Eval(u.Expression, c);
                    return u.UnaryExpressionType == UnaryExpressionType.Negative ? Arith(BinaryExpressionType.Subtract, 0, v) : v;
                case BinaryExpression b:
                    return Arith(b.BinaryExpressionType, Eval(b.FirstExpression, c), Eval(b.SecondExpression, c));
                case FunctionCall f:
                    return Call(f.FunctionName.Value.ToUpperInvariant(), f, f.Parameters, c);
                case LeftFunctionCall lf:
                    return Call("LEFT", null, lf.Parameters, c);
                case ScalarSubquery sq:
                    var rows = Sub(sq, sq.QueryExpression, c).Rows;
                    if (rows.Count > 1)
                        throw new SqlError("Subquery returned more than 1 value. This is not permitted when the subquery follows =, !=, <, <= , >, >= or when the subquery is used as an expression.", 512);
                    return rows.FirstOrDefault()?[0];
            }
            throw new SqlError($"The stand-in does not support the expression {e.GetType().Name}.", 40000);
        }

        // A condition: true, false or null for unknown.
        bool? Test(BooleanExpression b, Ctx c)
        {
            switch (b)
            {
                case BooleanComparisonExpression bc:
                    int? d = Compare(Eval(bc.FirstExpression, c), Eval(bc.SecondExpression, c));
                    switch (bc.ComparisonType)
                    {
                        case BooleanComparisonType.Equals: return d == 0;
                        case BooleanComparisonType.LessThan: return d < 0;
                        case BooleanComparisonType.GreaterThan: return d > 0;
                        case BooleanComparisonType.LessThanOrEqualTo: return d <= 0;
                        case BooleanComparisonType.GreaterThanOrEqualTo: return d >= 0;
                        default: return d != 0;
                    }
                case BooleanBinaryExpression bb:
                    bool and = bb.BinaryExpressionType == BooleanBinaryExpressionType.And;
                    bool? x = Test(bb.FirstExpression, c);
                    if (x == !and)
                        return x;
                    bool? y = Test(bb.SecondExpression, c);
                    return y == !and ? y : x == null || y == null ? null : and;
                case BooleanNotExpression n:
                    return !Test(n.Expression, c);
                case BooleanParenthesisExpression p:
                    return Test(p.Expression, c);
                case BooleanIsNullExpression isn:
                    return (Eval(isn.Expression, c) == null) != isn.IsNot;
                case ExistsPredicate ex:
                    return Sub(ex, ex.Subquery.QueryExpression, c).Rows.Count > 0;
                case LikePredicate lp:
                    object v = Eval(lp.FirstExpression, c), pat = Eval(lp.SecondExpression, c);
                    if (v == null || pat == null)
                        return null;
                    return Like(Str(pat)).IsMatch(Str(v)) != lp.NotDefined;
                case InPredicate ip:
                    object iv = Eval(ip.Expression, c);
                    bool? res = false;
                    var rel = ip.Subquery != null ? Sub(ip.Subquery, ip.Subquery.QueryExpression, c) : null;
                    if (rel != null && rel.Keys == null)
                    {
                        rel.Keys = new HashSet<string>(rel.Rows.Where(r => r[0] != null).Select(r => Key(r[0])));
                        rel.HasNull = rel.Rows.Any(r => r[0] == null);
                        rel.Kinds = rel.Rows.Aggregate(0, (k, r) => k | Kind(r[0]));
                    }
                    if (rel != null && iv != null && (rel.Kinds | Kind(iv)) == Kind(iv))
                        res = rel.Keys.Contains(Key(iv)) ? true : rel.HasNull ? null : false;
                    else
                        foreach (var e in rel != null ? rel.Rows.Select(r => r[0]) : ip.Values.Select(e => Eval(e, c)))
                        {
                            int? k = Compare(iv, e);
                            res = k == 0 ? true : k == null ? null : res;
                            if (res == true)
                                break;
                        }
                    return ip.NotDefined ? !res : res;
            }
            throw new SqlError($"The stand-in does not support the condition {b.GetType().Name}.", 40000);
        }

        // A subquery's rows; kept for the statement when it does not refer to outer rows.
        Rel Sub(TSqlFragment key, QueryExpression q, Ctx c)
        {
            if (cache.TryGetValue(key, out object o))
                return (Rel)o;
            int saved = minDepth;
            minDepth = int.MaxValue;
            var r = Query(q, c);
            if (minDepth > c.Depth)
                cache[key] = r;
            minDepth = Math.Min(saved, minDepth);
            return r;
        }

        object Call(string n, FunctionCall f, IList<ScalarExpression> args, Ctx c)
        {
            if (n == "COUNT")
            {
                var g = new Ctx { Scope = c.Scope, Srcs = c.Srcs, Outer = c.Outer, Depth = c.Depth };
                var arg = f.Parameters[0];
                if (arg is ColumnReferenceExpression w && w.ColumnType == ColumnType.Wildcard)
                    return c.Group.Count;
                var vals = c.Group.Select(r => { g.Row = r; return Eval(arg, g); }).Where(v => v != null);
                return f.UniqueRowFilter == UniqueRowFilter.Distinct ? vals.Select(Key).Distinct().Count() : vals.Count();
            }
            var a = args.Select(x => Eval(x, c)).ToArray();
            int min = n == "SCOPE_IDENTITY" ? 0 : n == "SUBSTRING" ? 3 : "OBJECT_ID LEN CHAR LTRIM RTRIM LOWER UPPER".Split(' ').Contains(n) ? 1 : 2;
            int max = n == "OBJECT_ID" || n == "CHARINDEX" ? min + 1 : min;
            if (f?.CallTarget != null || !"COUNT OBJECT_ID SCOPE_IDENTITY ISNULL CHARINDEX SUBSTRING LEFT LEN CHAR LTRIM RTRIM LOWER UPPER".Split(' ').Contains(n))
                throw new SqlError($"'{n}' is not a recognized built-in function name.", 195);
            if (a.Length < min || a.Length > max)
                throw new SqlError($"The {n.ToLowerInvariant()} function requires {min} argument(s).", 174);
            if (n == "OBJECT_ID")
                return ObjectId(Str(a[0]), a.Length > 1 ? Str(a[1]) : null, c.Scope);
            if (n == "SCOPE_IDENTITY")
                return scopeIdentity;
            if (n == "ISNULL")
                return a[0] ?? a[1];
            if (a.Take(n == "CHARINDEX" ? 2 : 3).Any(x => x == null))
                return null;
            string s = Str(a[0]);
            int i1 = a.Length > 1 && n != "CHARINDEX" ? (int)Conv(a[1], ColType.Int) : 0;
            switch (n)
            {
                case "CHARINDEX":
                    string t = Str(a[1]);
                    int start = a.Length > 2 && a[2] != null ? Math.Max((int)Conv(a[2], ColType.Int), 1) : 1;
                    return s.Length == 0 || start > t.Length ? 0 : t.IndexOf(s, start - 1, StringComparison.OrdinalIgnoreCase) + 1;
                case "SUBSTRING":
                    long len = (int)Conv(a[2], ColType.Int), from = Math.Max(i1, 1), to = Math.Min(i1 + len, s.Length + 1);
                    if (len < 0)
                        throw new SqlError("Invalid length parameter passed to the substring function.", 537);
                    return to <= from ? "" : s.Substring((int)from - 1, (int)(to - from));
                case "LEFT":
                    return i1 >= 0 ? s.Substring(0, Math.Min(i1, s.Length)) : throw new SqlError("Invalid length parameter passed to the left function.", 536);
                case "LEN": return s.TrimEnd(' ').Length;
                case "CHAR":
                    int code = (int)Conv(a[0], ColType.Int);
                    return code < 0 || code > 255 ? null : ((char)code).ToString();
                case "LTRIM": return s.TrimStart(' ');
                case "RTRIM": return s.TrimEnd(' ');
                case "LOWER": return s.ToLowerInvariant();
                default: return s.ToUpperInvariant();
            }
        }

        // The declared type of an expression's result, or null when only its values tell.
        ColType? TypeOf(ScalarExpression e, Ctx c)
        {
            switch (e)
            {
                case ColumnReferenceExpression cr: return Resolve(cr, c).Col.Type;
                case VariableReference v: return GetVar(c.Scope, v.Name).Type;
                case NumericLiteral _: case RealLiteral _: return ColType.Float;
                case StringLiteral _: case LeftFunctionCall _: return ColType.NVarChar;
                case ParenthesisExpression p: return TypeOf(p.Expression, c);
                case FunctionCall f:
                    switch (f.FunctionName.Value.ToUpperInvariant())
                    {
                        case "COUNT": case "LEN": case "CHARINDEX": case "OBJECT_ID": return ColType.Int;
                        case "SCOPE_IDENTITY": return ColType.BigInt;
                        case "ISNULL": return TypeOf(f.Parameters[0], c) ?? TypeOf(f.Parameters[1], c);
                        default: return ColType.NVarChar;
                    }
                case BinaryExpression b:
                    var x = TypeOf(b.FirstExpression, c);
                    var y = TypeOf(b.SecondExpression, c);
                    return x == null || y == null ? null : x == ColType.NVarChar ? y : y == ColType.NVarChar || x > y ? x : y;
            }
            return null;
        }

        internal static ColType? TypeOfValue(object v)
        {
            return v switch
            {
                int _ => ColType.Int, long _ => ColType.BigInt, double _ => ColType.Float, string _ => ColType.NVarChar, byte[] _ => ColType.VarBinary, _ => null
            };
        }

        static string TypeName(object v)
        {
            return v switch { int _ => "int", long _ => "bigint", double _ => "float", byte[] _ => "varbinary", _ => "nvarchar" };
        }

        // SQL Server's implicit conversion of a value to a type.
        internal static object Conv(object v, ColType t)
        {
            if (v == null || TypeOfValue(v) == t)
                return v;
            string tn = t.ToString().ToLowerInvariant();
            if (v is string blank && blank.Trim().Length == 0 && t <= ColType.Float)
                v = 0;
            if (t == ColType.Int || t == ColType.BigInt)
            {
                long l = 0;
                if (v is string s && !long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, Inv, out l))
                    throw new SqlError($"Conversion failed when converting the nvarchar value '{s}' to data type {tn}.", 245);
                if (v is byte[] || v is double d && Math.Abs(d) > 9e18)
                    throw new SqlError($"Arithmetic overflow error converting expression to data type {tn}.", 8115);
                l = v is string ? l : Convert.ToInt64(v is double dd ? Math.Truncate(dd) : v);
                if (t == ColType.BigInt)
                    return l;
                return l >= int.MinValue && l <= int.MaxValue ? (int)l : throw new SqlError("Arithmetic overflow error converting expression to data type int.", 8115);
            }
            if (t == ColType.Float && IsNum(v))
                return Convert.ToDouble(v);
            if (t == ColType.Float && v is string fs && double.TryParse(fs.Trim(), NumberStyles.Float, Inv, out double f))
                return f;
            if (t == ColType.NVarChar)
                return v is byte[] bv ? Encoding.Unicode.GetString(bv) : Convert.ToString(v, Inv);
            if (t == ColType.VarBinary)
                throw new SqlError($"Implicit conversion from data type {TypeName(v)} to varbinary(max) is not allowed. Use the CONVERT function to run this query.", 257);
            throw new SqlError($"Error converting data type {TypeName(v)} to {tn}.", 8114);
        }

        static string Str(object v)
        {
            return (string)Conv(v, ColType.NVarChar);
        }

        static int Kind(object v)
        {
            return v == null ? 0 : v is string ? 1 : v is byte[] ? 2 : 4;
        }

        static bool IsNum(object v)
        {
            return Kind(v) == 4;
        }

        // Comparison by SQL Server's rules: NULL gives unknown, numbers win over strings, strings ignore case and trailing blanks.
        static int? Compare(object a, object b)
        {
            if (a == null || b == null)
                return null;
            if (!IsNum(a) && !IsNum(b))
                return string.Compare(Str(a).TrimEnd(' '), Str(b).TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
            a = IsNum(a) ? a : Conv(a, TypeOfValue(b).Value);
            b = IsNum(b) ? b : Conv(b, TypeOfValue(a).Value);
            return a is double || b is double ? Convert.ToDouble(a).CompareTo(Convert.ToDouble(b)) : Convert.ToInt64(a).CompareTo(Convert.ToInt64(b));
        }

        // A text under which values equal by Compare meet, for DISTINCT, IN and indexes.
        internal static string Key(object v)
        {
            switch (v)
            {
                case null: return "\0";
                case string s: return "S" + s.TrimEnd(' ').ToUpperInvariant();
                case double d: return d == Math.Floor(d) && Math.Abs(d) < 9e18 ? "N" + (long)d : "D" + d.ToString("R", Inv);
                case byte[] b: return "B" + Convert.ToBase64String(b);
                default: return "N" + Convert.ToInt64(v);
            }
        }

        static string Key(object[] row)
        {
            return string.Join("\u0001", row.Select(Key));
        }

        object Arith(BinaryExpressionType op, object a, object b)
        {
            if (a == null || b == null)
                return null;
            if (op == BinaryExpressionType.Add && a is string sa && b is string sb)
                return sa + sb;
            if (!IsNum(a) && !IsNum(b) || op == BinaryExpressionType.Modulo && (a is double || b is double))
                throw new SqlError($"The data types {TypeName(a)} and {TypeName(b)} are incompatible in the {op.ToString().ToLowerInvariant()} operator.", 402);
            a = IsNum(a) ? a : Conv(a, TypeOfValue(b).Value);
            b = IsNum(b) ? b : Conv(b, TypeOfValue(a).Value);
            if ((op == BinaryExpressionType.Divide || op == BinaryExpressionType.Modulo) && Convert.ToDouble(b) == 0)
                throw new SqlError("Divide by zero error encountered.", 8134);
            if (a is double || b is double)
            {
                double x = Convert.ToDouble(a), y = Convert.ToDouble(b);
                return op switch
                {
                    BinaryExpressionType.Add => x + y, BinaryExpressionType.Subtract => x - y, BinaryExpressionType.Multiply => x * y, BinaryExpressionType.Divide => x / y,
                    _ => throw new SqlError($"The stand-in does not support the operator {op}.", 40000)
                };
            }
            long i = Convert.ToInt64(a), j = Convert.ToInt64(b), r;
            try
            {
                r = op switch
                {
                    BinaryExpressionType.Add => checked(i + j), BinaryExpressionType.Subtract => checked(i - j), BinaryExpressionType.Multiply => checked(i * j),
                    BinaryExpressionType.Divide => i / j, BinaryExpressionType.Modulo => i % j,
                    _ => throw new SqlError($"The stand-in does not support the operator {op}.", 40000)
                };
            }
            catch (OverflowException)
            {
                throw new SqlError("Arithmetic overflow error converting expression to data type bigint.", 8115);
            }
            return a is long || b is long ? r : Conv(r, ColType.Int);
        }

        // LIKE pattern: % any text, _ one character, [..] a set of characters.
        static Regex Like(string p)
        {
            lock (likes)
            {
                if (likes.TryGetValue(p, out Regex re))
                    return re;
                var sb = new StringBuilder("^");
                for (int i = 0; i < p.Length; i++)
                {
                    int j = p[i] == '[' ? p.IndexOf(']', i + 1) : -1;
                    if (j > i)
                    {
                        sb.Append('[').Append(p.Substring(i + 1, j - i - 1).Replace("\\", "\\\\")).Append(']');
                        i = j;
                    }
                    else
                        sb.Append(p[i] == '%' ? ".*" : p[i] == '_' ? "." : Regex.Escape(p[i].ToString()));
                }
                re = new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
                if (likes.Count < 1000)
                    likes[p] = re;
                return re;
            }
        }
    }
}
