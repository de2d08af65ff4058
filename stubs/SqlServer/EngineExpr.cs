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
        // Per statement: column bindings and the results of subqueries that do not refer to outer rows.
        readonly Dictionary<TSqlFragment, object> cache = new Dictionary<TSqlFragment, object>();
        int minDepth = int.MaxValue;

        object Eval(ScalarExpression e, Ctx c)
        {
            switch (e)
            {
                case IntegerLiteral il:
                    return int.Parse(il.Value, Inv);
                case NumericLiteral _: case RealLiteral _:
                    // Decimal literals such as 1.5 become double, whereas SQL Server types them as
                    // exact numeric.
                    return double.Parse(((Literal)e).Value, Inv);
                case StringLiteral sl:
                    return sl.Value;
                case NullLiteral _:
                    return null;
                case VariableReference vr:
                    return c.Scope.Vars[vr.Name].Val;
                case ColumnReferenceExpression cr:
                    var r = Resolve(cr, c);
                    var x = c;
                    for (int i = 0; i < r.Up; i++)
                        x = x.Outer;
                    return x.Row[r.Idx];
                case ParenthesisExpression p:
                    return Eval(p.Expression, c);
                case UnaryExpression u:
                    // Unary ~ returns its operand unchanged, whereas SQL Server gives the bitwise
                    // complement.
                    return u.UnaryExpressionType == UnaryExpressionType.Negative ? Arith(BinaryExpressionType.Subtract, 0, Eval(u.Expression, c)) : Eval(u.Expression, c);
                case BinaryExpression b:
                    return Arith(b.BinaryExpressionType, Eval(b.FirstExpression, c), Eval(b.SecondExpression, c));
                case FunctionCall f:
                    return Call(f.FunctionName.Value.ToUpperInvariant(), f.Parameters, c);
                case LeftFunctionCall lf:
                    return Call("LEFT", lf.Parameters, c);
                case ScalarSubquery sq:
                    // Extra rows are ignored, whereas SQL Server raises error 512 when a scalar
                    // subquery returns more than one row.
                    return Sub(sq, sq.QueryExpression, c).Rows.FirstOrDefault()?[0];
            }
            throw No(e.GetType().Name);
        }

        // A condition: true, false or null for unknown.
        bool? Test(BooleanExpression b, Ctx c)
        {
            switch (b)
            {
                case BooleanComparisonExpression bc:
                    int? d = Compare(Eval(bc.FirstExpression, c), Eval(bc.SecondExpression, c));
                    return d == null ? null : bc.ComparisonType switch
                    {
                        BooleanComparisonType.Equals => d == 0,
                        BooleanComparisonType.LessThan => d < 0,
                        BooleanComparisonType.GreaterThan => d > 0,
                        BooleanComparisonType.LessThanOrEqualTo => d <= 0,
                        BooleanComparisonType.GreaterThanOrEqualTo => d >= 0,
                        _ => d != 0
                    };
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
                    // % any text, _ one character.
                    object v = Eval(lp.FirstExpression, c), pat = Eval(lp.SecondExpression, c);
                    if (v == null || pat == null)
                        return null;
                    // Only % and _ are wildcards here: brackets stay literal and ESCAPE is not
                    // read. SQL Server also supports [ ] ranges and ESCAPE.
                    string re = "^" + Regex.Escape(Str(pat)).Replace("%", ".*").Replace("_", ".") + "$";
                    return Regex.IsMatch(Str(v), re, RegexOptions.IgnoreCase | RegexOptions.Singleline) != lp.NotDefined;
                case InPredicate ip:
                    // Values meet by Key, so the list holds values of one kind, as the project's lists do.
                    object iv = Eval(ip.Expression, c);
                    var rel = ip.Subquery != null ? Sub(ip.Subquery, ip.Subquery.QueryExpression, c)
                        : new Rel { Rows = ip.Values.Select(e => new[] { Eval(e, c) }).ToList() };
                    rel.Keys ??= rel.Rows.Select(r => Key(r[0])).ToHashSet();
                    bool? res = rel.Rows.Count == 0 ? false : iv != null && rel.Keys.Contains(Key(iv)) ? true
                        : iv == null || rel.Keys.Contains(Key(null)) ? null : false;
                    return ip.NotDefined ? !res : res;
            }
            throw No(b.GetType().Name);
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

        object Call(string n, IList<ScalarExpression> args, Ctx c)
        {
            if (n == "COUNT")
                return args[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard } ? c.Group.Count : throw No("COUNT of an expression");
            if (n == "SCOPE_IDENTITY")
                return scopeIdentity;
            var a = args.Select(x => Eval(x, c)).ToArray();
            if (n == "ISNULL")
                return a[0] ?? a[1];
            if (a.Contains(null))
                return null;
            string s = Str(a[0]);
            switch (n)
            {
                case "OBJECT_ID":
                    return ObjectId(s, a.Length > 1 ? Str(a[1]) : null, c.Scope);
                case "CHARINDEX":
                    string t = Str(a[1]);
                    int start = a.Length > 2 ? Math.Max(Int(a[2]), 1) : 1;
                    return start > t.Length ? 0 : t.IndexOf(s, start - 1, StringComparison.OrdinalIgnoreCase) + 1;
                case "SUBSTRING":
                    int from = Math.Max(Int(a[1]), 1), to = Math.Min(Int(a[1]) + Int(a[2]), s.Length + 1);
                    // A negative length gives "" here, whereas SQL Server raises an error.
                    return to <= from ? "" : s.Substring(from - 1, to - from);
                case "LEFT":
                    return s.Substring(0, Math.Min(Int(a[1]), s.Length));
                case "LEN":
                    return s.TrimEnd(' ').Length;
                case "CHAR":
                    // Codes outside 0 to 255 still give a character here, whereas SQL Server's
                    // CHAR returns NULL.
                    return ((char)Int(a[0])).ToString();
                case "LTRIM":
                    return s.TrimStart(' ');
                case "RTRIM":
                    return s.TrimEnd(' ');
            }
            throw No("the function " + n);
        }

        static ColType? TypeOfValue(object v)
        {
            return v switch
            {
                int _ => ColType.Int, long _ => ColType.BigInt, double _ => ColType.Float, string _ => ColType.NVarChar, byte[] _ => ColType.VarBinary, _ => null
            };
        }

        // SQL Server's implicit conversion of a value to a type; a blank text is 0 as a number.
        static object Conv(object v, ColType t)
        {
            if (v == null || TypeOfValue(v) == t)
                return v;
            if (t == ColType.NVarChar)
                return v is byte[] b ? Encoding.Unicode.GetString(b) : Convert.ToString(v, Inv);
            if (t == ColType.VarBinary)
                throw No("implicit conversion to varbinary");
            if (v is string s && s.Trim().Length == 0)
                v = 0;
            if (t == ColType.Float)
                return Convert.ToDouble(v, Inv);
            if (v is double d)
                v = Math.Truncate(d);
            return t == ColType.Int ? (object)Convert.ToInt32(v, Inv) : Convert.ToInt64(v, Inv);
        }

        static string Str(object v)
        {
            return (string)Conv(v, ColType.NVarChar);
        }

        static int Int(object v)
        {
            return (int)Conv(v, ColType.Int);
        }

        static bool IsNum(object v)
        {
            return v != null && v is not string && v is not byte[];
        }

        // Two values of which one is a number, both as numbers.
        static (object, object) Nums(object a, object b)
        {
            return (IsNum(a) ? a : Conv(a, TypeOfValue(b).Value), IsNum(b) ? b : Conv(b, TypeOfValue(a).Value));
        }

        // Comparison by SQL Server's rules: NULL gives unknown, numbers win over strings, strings ignore case and trailing blanks.
        static int? Compare(object a, object b)
        {
            if (a == null || b == null)
                return null;
            if (!IsNum(a) && !IsNum(b))
                return string.Compare(Str(a).TrimEnd(' '), Str(b).TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
            (a, b) = Nums(a, b);
            return a is double || b is double ? Convert.ToDouble(a).CompareTo(Convert.ToDouble(b)) : Convert.ToInt64(a).CompareTo(Convert.ToInt64(b));
        }

        // A text under which values equal by Compare meet, for DISTINCT, IN and indexes.
        internal static string Key(object v)
        {
            return v switch
            {
                null => "\0",
                string s => "S" + s.TrimEnd(' ').ToUpperInvariant(),
                byte[] b => "B" + Convert.ToBase64String(b),
                double d when d % 1 != 0 => "N" + d.ToString(Inv),
                _ => "N" + Convert.ToInt64(v)
            };
        }

        static object Arith(BinaryExpressionType op, object a, object b)
        {
            if (a == null || b == null)
                return null;
            if (op == BinaryExpressionType.Add && a is string sa && b is string sb)
                return sa + sb;
            (a, b) = Nums(a, b);
            if (a is double || b is double)
            {
                // Float division by zero gives infinity here, whereas SQL Server raises error
                // 8134. Integer division by zero and overflow become error 50000 instead of 8134
                // and 8115.
                double x = Convert.ToDouble(a), y = Convert.ToDouble(b);
                return op switch
                {
                    BinaryExpressionType.Add => x + y, BinaryExpressionType.Subtract => x - y, BinaryExpressionType.Multiply => x * y, BinaryExpressionType.Divide => x / y,
                    _ => throw No("the operator " + op)
                };
            }
            long i = Convert.ToInt64(a), j = Convert.ToInt64(b);
            long r = checked(op switch
            {
                BinaryExpressionType.Add => i + j, BinaryExpressionType.Subtract => i - j, BinaryExpressionType.Multiply => i * j, BinaryExpressionType.Divide => i / j,
                _ => throw No("the operator " + op)
            });
            return a is long || b is long ? r : (object)checked((int)r);
        }
    }
}
