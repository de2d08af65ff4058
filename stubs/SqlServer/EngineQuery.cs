// Stand-in for Microsoft SQL Server: the T-SQL engine's queries and changes of data.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServer
{
    // A table of a FROM clause: its columns start at Off in the joined row.
    internal class Src
    {
        public string Alias;
        public Table T;
        public int Off;
        public BooleanExpression On;
    }

    // Where expressions are evaluated: the current (joined) row, the query around, the rows that COUNT counts.
    internal class Ctx
    {
        public Scope Scope;
        public List<Src> Srcs = new List<Src>();
        public object[] Row;
        public Ctx Outer;
        public int Depth;
        public List<object[]> Group;
    }

    // A query's result; Keys are the Keys of its first column, for IN.
    internal class Rel : ResultSet
    {
        public bool Assigned;
        public HashSet<string> Keys;
    }

    public partial class Session
    {
        void Select(SelectStatement sel, Scope sc)
        {
            var r = Query(sel.QueryExpression, Top(sc));
            if (sel.Into != null)
                CreateTable(sel.Into, r.Columns.Select(c => new TCol { Name = c.Name, Type = c.Type }).ToList(), sc).Add(r.Rows);
            else if (!r.Assigned)
                sink.Rows(r);
            Count(r.Rows.Count, sc);
        }

        Rel Query(QueryExpression q, Ctx outer)
        {
            // Only a plain query specification is handled; a UNION or other set operation fails
            // this cast, while SQL Server runs them.
            var qs = (QuerySpecification)q;
            var c = new Ctx { Scope = outer.Scope, Outer = outer, Depth = outer.Depth + 1 };
            var where = qs.WhereClause?.SearchCondition;
            var conds = new List<BooleanExpression>();
            Conjuncts(where, conds);
            foreach (var tr in qs.FromClause?.TableReferences ?? new List<TableReference>())
                From(c, tr, null);
            var rows = new List<object[]> { new object[0] };
            foreach (var s in c.Srcs)
                rows = Join(c, rows, s, conds);
            rows = Filter(rows, where, c);
            var els = qs.SelectElements;
            // Whether the SELECT assigns variables is judged from its first element alone, and a
            // list that mixes assignments with returned columns is not refused, whereas SQL Server
            // raises an error for it.
            var res = new Rel { Assigned = els[0] is SelectSetVariable };
            // Any COUNT in the select list folds every filtered row into one group and skips ORDER
            // BY; GROUP BY and HAVING are not read, unlike SQL Server, which gives one row per
            // group.
            if (els.Any(e => e is SelectScalarExpression { Expression: FunctionCall f } && Eq(f.FunctionName.Value, "COUNT")))
            {
                c.Group = rows;
                rows = new List<object[]> { new object[c.Srcs.Sum(s => s.T.Cols.Count)] };
            }
            else if (qs.OrderByClause != null)
            {
                var obs = qs.OrderByClause.OrderByElements;
                var order = Comparer<object[]>.Create((x, y) =>
                {
                    for (int i = 0; i < obs.Count; i++)
                    {
                        int d = Compare(x[i], y[i]) ?? (x[i] == null ? (y[i] == null ? 0 : -1) : 1);
                        if (d != 0)
                            return obs[i].SortOrder == SortOrder.Descending ? -d : d;
                    }
                    return 0;
                });
                // ORDER BY 2 names the second column of the result.
                var keys = obs.Select(o => o.Expression is IntegerLiteral il ? ((SelectScalarExpression)els[int.Parse(il.Value) - 1]).Expression : o.Expression).ToList();
                rows = rows.Select(r => (r, k: Values(keys, c, r))).OrderBy(x => x.k, order).Select(x => x.r).ToList();
            }
            // TOP takes only its number: PERCENT and WITH TIES are not read, though SQL Server
            // honours both.
            int top = qs.TopRowFilter == null ? int.MaxValue : Int(Eval(qs.TopRowFilter.Expression, c));
            var seen = new HashSet<string>();
            foreach (var r in rows.TakeWhile(x => res.Rows.Count < top))
            {
                c.Row = r;
                var o = new List<object>();
                foreach (var e in els)
                {
                    if (e is SelectSetVariable sv)
                        Assign(c.Scope.Vars[sv.Variable.Name], Eval(sv.Expression, c), sv.AssignmentKind);
                    else if (e is SelectStarExpression st)
                        foreach (var s in Stars(st, c))
                            o.AddRange(r.Skip(s.Off).Take(s.T.Cols.Count));
                    else
                        o.Add(Eval(((SelectScalarExpression)e).Expression, c));
                }
                if (qs.UniqueRowFilter != UniqueRowFilter.Distinct || seen.Add(string.Join("\u0001", o.Select(Key))))
                    res.Rows.Add(o.ToArray());
            }
            if (!res.Assigned)
                Describe(res, els, c);
            return res;
        }

        // Column names and types of a result (a column's own type, else its values' widest), then its values in those types.
        void Describe(Rel res, IList<SelectElement> els, Ctx c)
        {
            foreach (var e in els)
            {
                if (e is SelectStarExpression st)
                {
                    res.Columns.AddRange(Stars(st, c).SelectMany(s => s.T.Cols));
                    continue;
                }
                var se = (SelectScalarExpression)e;
                var cr = se.Expression as ColumnReferenceExpression;
                int i = res.Columns.Count;
                var t = cr != null ? Resolve(cr, c).Col.Type : res.Rows.Max(r => TypeOfValue(r[i])) ?? ColType.Int;
                res.Columns.Add(new Column { Name = se.ColumnName?.Value ?? cr?.MultiPartIdentifier.Identifiers.Last().Value ?? "", Type = t });
                foreach (var r in res.Rows)
                    r[i] = Conv(r[i], t);
            }
        }

        static IEnumerable<Src> Stars(SelectStarExpression st, Ctx c)
        {
            return c.Srcs.Where(s => st.Qualifier == null || Eq(s.Alias, st.Qualifier.Identifiers.Last().Value));
        }

        // The values of expressions with r as c's row.
        object[] Values(IEnumerable<ScalarExpression> es, Ctx c, object[] r)
        {
            c.Row = r;
            return es.Select(e => Eval(e, c)).ToArray();
        }

        // The rows for which b is true, each as c's row in turn; all of them when there is no b.
        List<object[]> Filter(IEnumerable<object[]> rows, BooleanExpression b, Ctx c)
        {
            return rows.Where(r =>
            {
                c.Row = r;
                return b == null || Test(b, c) == true;
            }).ToList();
        }

        void From(Ctx c, TableReference tr, BooleanExpression on)
        {
            if (tr is QualifiedJoin j)
            {
                // Only inner joins are joined; LEFT, RIGHT and FULL joins raise an error here,
                // while SQL Server runs them.
                if (j.QualifiedJoinType != QualifiedJoinType.Inner)
                    throw No("outer joins");
                From(c, j.FirstTableReference, on);
                From(c, j.SecondTableReference, j.SearchCondition);
                return;
            }
            // Every other table source, such as a derived table or a table-valued function, fails
            // this cast, though SQL Server accepts them in FROM.
            var n = (NamedTableReference)tr;
            c.Srcs.Add(new Src { Alias = n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value, T = GetTable(n.SchemaObject, c.Scope), Off = c.Srcs.Sum(x => x.T.Cols.Count), On = on });
        }

        // Rows so far joined with one more table; an equality of one of its columns with a value known before picks its rows by an index.
        List<object[]> Join(Ctx c, List<object[]> rows, Src s, List<BooleanExpression> where)
        {
            var conds = new List<BooleanExpression>(where);
            Conjuncts(s.On, conds);
            int col = -1, best = 0;
            ScalarExpression other = null;
            foreach (var b in conds.OfType<BooleanComparisonExpression>().Where(b => b.ComparisonType == BooleanComparisonType.Equals))
                foreach (var (e, o) in new[] { (b.FirstExpression, b.SecondExpression), (b.SecondExpression, b.FirstExpression) })
                {
                    var own = e is ColumnReferenceExpression ce ? Resolve(ce, c) : null;
                    var known = o is ColumnReferenceExpression co ? Resolve(co, c) : null;
                    int i = own != null && own.Up == 0 && own.Idx >= s.Off && own.Idx < s.Off + s.T.Cols.Count ? own.Idx - s.Off : -1;
                    if (i >= 0 && (known != null ? known.Up > 0 || known.Idx < s.Off : o is VariableReference || o is Literal) && s.T.Lookup(i).Count > best)
                        (best, col, other) = (s.T.Lookup(i).Count, i, o);
                }
            bool num = col >= 0 && s.T.Cols[col].Type <= ColType.Float;
            var res = new List<object[]>();
            foreach (var l in rows)
            {
                c.Row = l;
                var cand = s.T.Rows;
                if (col >= 0)
                {
                    object v = Eval(other, c);
                    if (v == null)
                        continue;
                    if (IsNum(v) == num)
                        cand = s.T.Lookup(col).GetValueOrDefault(Key(v)) ?? new List<object[]>();
                }
                res.AddRange(Filter(cand.Select(r => l.Length == 0 ? r : l.Concat(r).ToArray()), s.On, c));
            }
            return res;
        }

        static void Conjuncts(BooleanExpression b, List<BooleanExpression> l)
        {
            if (b is BooleanBinaryExpression bb && bb.BinaryExpressionType == BooleanBinaryExpressionType.And)
            {
                Conjuncts(bb.FirstExpression, l);
                Conjuncts(bb.SecondExpression, l);
            }
            else if (b is BooleanParenthesisExpression p)
                Conjuncts(p.Expression, l);
            else if (b != null)
                l.Add(b);
        }

        class Res
        {
            public int Up, Idx;
            public TCol Col;
        }

        // Binds a column to a table of this query or of a query around it; kept per statement.
        Res Resolve(ColumnReferenceExpression cr, Ctx c)
        {
            if (!cache.TryGetValue(cr, out object o))
            {
                var ids = cr.MultiPartIdentifier.Identifiers;
                string col = ids.Last().Value, q = ids.Count > 1 ? ids[ids.Count - 2].Value : null;
                int up = 0;
                for (var x = c; o == null; x = x.Outer, up++)
                {
                    if (x == null)
                        throw new SqlError($"Invalid column name '{col}'.");
                    foreach (var s in x.Srcs.Where(s => q == null || Eq(s.Alias, q)))
                    {
                        int i = s.T.Cols.FindIndex(k => Eq(k.Name, col));
                        if (i >= 0 && o == null)
                            o = cache[cr] = new Res { Up = up, Idx = s.Off + i, Col = s.T.Cols[i] };
                    }
                }
            }
            var r = (Res)o;
            minDepth = Math.Min(minDepth, c.Depth - r.Up);
            return r;
        }

        // The context of an INSERT, UPDATE or DELETE: its table t, in a statement of its own.
        Ctx Target(TableReference tr, Scope sc, out Table t)
        {
            var c = new Ctx { Scope = sc, Outer = Top(sc), Depth = 1 };
            From(c, tr, null);
            t = c.Srcs[0].T;
            return c;
        }

        void Insert(InsertSpecification spec, Scope sc)
        {
            var c = Target(spec.Target, sc, out Table t);
            var cols = spec.Columns.Count > 0 ? spec.Columns.Select(x => Resolve(x, c).Idx).ToList() : Enumerable.Range(0, t.Cols.Count).Where(i => !t.Cols[i].Identity).ToList();
            var rows = spec.InsertSource is ValuesInsertSource vs ? vs.RowValues.Select(v => Values(v.ColumnValues, c.Outer, null)).ToList()
                : Query(((SelectInsertSource)spec.InsertSource).Select, c.Outer).Rows;
            var add = rows.Select(r =>
            {
                var n = new object[t.Cols.Count];
                for (int i = 0; i < cols.Count; i++)
                    n[cols[i]] = r[i];
                for (int i = 0; i < n.Length; i++)
                    n[i] = Conv(t.Cols[i].Identity ? scopeIdentity = t.NextIdent++ : n[i], t.Cols[i].Type);
                return n;
            }).ToList();
            t.Add(add);
            Count(add.Count, sc);
        }

        // New values are worked out from the rows as they were, then stored; SET @v = col = expr also sets @v.
        void Update(UpdateSpecification spec, Scope sc)
        {
            var c = Target(spec.Target, sc, out Table t);
            var rows = Filter(t.Rows, spec.WhereClause?.SearchCondition, c);
            var news = rows.Select(r =>
            {
                c.Row = r;
                var n = (object[])r.Clone();
                foreach (AssignmentSetClause a in spec.SetClauses)
                {
                    int i = a.Column != null ? Resolve(a.Column, c).Idx : -1;
                    object v = Compound(a.AssignmentKind, i >= 0 ? r[i] : sc.Vars[a.Variable.Name].Val, Eval(a.NewValue, c));
                    if (i >= 0)
                        n[i] = v = Conv(v, t.Cols[i].Type);
                    if (a.Variable != null)
                        Assign(sc.Vars[a.Variable.Name], v);
                }
                return n;
            }).ToList();
            for (int i = 0; i < rows.Count; i++)
                news[i].CopyTo(rows[i], 0);
            t.Index.Clear();
            Count(rows.Count, sc);
        }

        void Delete(DeleteSpecification spec, Scope sc)
        {
            var c = Target(spec.Target, sc, out Table t);
            var gone = Filter(t.Rows, spec.WhereClause?.SearchCondition, c).ToHashSet();
            t.Index.Clear();
            Count(t.Rows.RemoveAll(gone.Contains), sc);
        }
    }
}
