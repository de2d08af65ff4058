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

    // Where expressions are evaluated: the current (joined) row, the query around, the rows of an aggregate.
    internal class Ctx
    {
        public Scope Scope;
        public List<Src> Srcs = new List<Src>();
        public object[] Row;
        public Ctx Outer;
        public int Depth;
        public List<object[]> Group;
    }

    internal class Rel
    {
        public List<Column> Cols = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
        public bool Assigned;
        public HashSet<string> Keys;
        public bool HasNull;
        public int Kinds;
    }

    public partial class Session
    {
        void Select(SelectStatement sel, Scope sc)
        {
            var r = Query(sel.QueryExpression, Top(sc));
            if (sel.Into != null)
            {
                if (r.Cols.Any(c => c.Name == ""))
                    throw new SqlError("An object or column name is missing or empty.", 1038);
                CreateTable(sel.Into, r.Cols.Select(c => new TCol { Name = c.Name, Type = c.Type }).ToList(), sc).Add(r.Rows);
            }
            else if (!r.Assigned)
                sink.Rows(new ResultSet { Columns = r.Cols, Rows = r.Rows });
            Count(r.Rows.Count, sc);
        }

        Rel Query(QueryExpression q, Ctx outer)
        {
            if (q is QueryParenthesisExpression p)
                return Query(p.QueryExpression, outer);
            var qs = q as QuerySpecification ?? throw new SqlError($"The stand-in does not support {q.GetType().Name}.", 40000);
            var c = new Ctx { Scope = outer.Scope, Outer = outer, Depth = outer.Depth + 1 };
            var where = new List<BooleanExpression>();
            Conjuncts(qs.WhereClause?.SearchCondition, where);
            foreach (var tr in qs.FromClause?.TableReferences ?? new List<TableReference>())
                From(c, tr, null);
            var rows = new List<object[]> { new object[0] };
            foreach (var s in c.Srcs)
                rows = Join(c, rows, s, where);
            if (qs.WhereClause != null)
                rows = rows.Where(r => { c.Row = r; return Test(qs.WhereClause.SearchCondition, c) == true; }).ToList();
            var els = qs.SelectElements;
            var res = new Rel { Assigned = els.Any(e => e is SelectSetVariable) };
            if (res.Assigned && !els.All(e => e is SelectSetVariable))
                throw new SqlError("A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.", 141);
            var agg = new AggFinder();
            foreach (var e in els)
                e.Accept(agg);
            if (agg.Found && agg.Bare != null)
                throw new SqlError($"Column '{string.Join(".", agg.Bare.MultiPartIdentifier.Identifiers.Select(i => i.Value))}' is invalid in the select list because it is not contained in either an aggregate function or the GROUP BY clause.", 8120);
            if (agg.Found)
            {
                c.Group = rows;
                rows = new List<object[]> { new object[c.Srcs.Sum(s => s.T.Cols.Count)] };
            }
            else if (qs.OrderByClause != null)
            {
                var obs = qs.OrderByClause.OrderByElements;
                var keys = rows.Select(r => { c.Row = r; return obs.Select(o => Eval(OrderExpr(o.Expression, els), c)).ToArray(); }).ToList();
                var idx = Enumerable.Range(0, rows.Count).ToList();
                idx.Sort((a, b) =>
                {
                    for (int i = 0; i < obs.Count; i++)
                    {
                        var (x, y) = (keys[a][i], keys[b][i]);
                        int d = x == null ? (y == null ? 0 : -1) : y == null ? 1 : Compare(x, y).Value;
                        if (d != 0)
                            return obs[i].SortOrder == SortOrder.Descending ? -d : d;
                    }
                    return a - b;
                });
                rows = idx.Select(i => rows[i]).ToList();
            }
            int top = qs.TopRowFilter == null ? int.MaxValue : (int)Conv(Eval(qs.TopRowFilter.Expression, c), ColType.Int);
            var seen = new HashSet<string>();
            foreach (var r in rows.TakeWhile(x => res.Rows.Count < top))
            {
                c.Row = r;
                var o = new List<object>();
                foreach (var e in els)
                {
                    if (e is SelectSetVariable sv)
                    {
                        var v = GetVar(c.Scope, sv.Variable.Name);
                        Assign(v, Compound(sv.AssignmentKind, v.Val, Eval(sv.Expression, c)));
                    }
                    else if (e is SelectStarExpression st)
                        foreach (var s in StarSrcs(st, c))
                            o.AddRange(r.Skip(s.Off).Take(s.T.Cols.Count));
                    else
                        o.Add(Eval(((SelectScalarExpression)e).Expression, c));
                }
                if (qs.UniqueRowFilter != UniqueRowFilter.Distinct || seen.Add(Key(o.ToArray())))
                    res.Rows.Add(o.ToArray());
            }
            if (!res.Assigned)
                Describe(res, els, c);
            return res;
        }

        IEnumerable<Src> StarSrcs(SelectStarExpression st, Ctx c)
        {
            string q = st.Qualifier?.Identifiers.Last().Value;
            var l = c.Srcs.Where(s => q == null || Eq(s.Alias, q)).ToList();
            return l.Count > 0 ? l : throw new SqlError($"The object name '{q}' is not valid.", 4104);
        }

        // Column names and types of a result (declared types, else from the values), then its values in those types.
        void Describe(Rel res, IList<SelectElement> els, Ctx c)
        {
            foreach (var e in els)
            {
                if (e is SelectStarExpression st)
                {
                    foreach (var s in StarSrcs(st, c))
                        res.Cols.AddRange(s.T.Cols.Select(x => new Column { Name = x.Name, Type = x.Type }));
                    continue;
                }
                var se = (SelectScalarExpression)e;
                int i = res.Cols.Count;
                var vals = res.Rows.Select(r => r[i]).Where(v => v != null).Select(v => TypeOfValue(v).Value).ToList();
                ColType t = TypeOf(se.Expression, c) ?? (vals.Count == 0 ? ColType.Int : vals.Any(v => v > ColType.Float) ? vals[0] : vals.Max());
                string name = se.ColumnName?.Value ?? (se.Expression as ColumnReferenceExpression)?.MultiPartIdentifier.Identifiers.Last().Value ?? "";
                res.Cols.Add(new Column { Name = name, Type = t });
            }
            foreach (var r in res.Rows)
                for (int i = 0; i < r.Length; i++)
                    r[i] = Conv(r[i], res.Cols[i].Type);
        }

        // ORDER BY may name a column of the result by its alias or position.
        static ScalarExpression OrderExpr(ScalarExpression k, IList<SelectElement> els)
        {
            if (k is IntegerLiteral il && els[int.Parse(il.Value) - 1] is SelectScalarExpression p)
                return p.Expression;
            var id = (k as ColumnReferenceExpression)?.MultiPartIdentifier;
            return id?.Count == 1 ? els.OfType<SelectScalarExpression>().FirstOrDefault(s => Eq(s.ColumnName?.Value, id[0].Value))?.Expression ?? k : k;
        }

        void From(Ctx c, TableReference tr, BooleanExpression on)
        {
            if (tr is NamedTableReference n)
                c.Srcs.Add(new Src { Alias = n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value, T = GetTable(n.SchemaObject, c.Scope), Off = c.Srcs.Sum(x => x.T.Cols.Count), On = on });
            else if (tr is QualifiedJoin j && j.QualifiedJoinType == QualifiedJoinType.Inner && j.SecondTableReference is NamedTableReference)
            {
                From(c, j.FirstTableReference, on);
                From(c, j.SecondTableReference, j.SearchCondition);
            }
            else if (tr is JoinParenthesisTableReference jp)
                From(c, jp.Join, on);
            else
                throw new SqlError($"The stand-in supports inner joins of tables only, not {tr.GetType().Name}.", 40000);
        }

        // Rows so far joined with one more table; an equality with one of its columns picks its rows by an index.
        List<object[]> Join(Ctx c, List<object[]> rows, Src s, List<BooleanExpression> where)
        {
            var conds = new List<BooleanExpression>(where);
            Conjuncts(s.On, conds);
            int col = -1, best = 0;
            ScalarExpression other = null;
            foreach (var b in conds.OfType<BooleanComparisonExpression>().Where(b => b.ComparisonType == BooleanComparisonType.Equals))
                for (int side = 0; side < 2; side++)
                {
                    int i = OwnCol(side == 0 ? b.FirstExpression : b.SecondExpression, s, c);
                    var o = side == 0 ? b.SecondExpression : b.FirstExpression;
                    if (i >= 0 && Before(o, s, c) && s.T.Lookup(i).Count > best)
                        (best, col, other) = (s.T.Lookup(i).Count, i, o);
                }
            var res = new List<object[]>();
            bool num = col >= 0 && s.T.Cols[col].Type <= ColType.Float;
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
                foreach (var r in cand)
                {
                    var row = r;
                    if (l.Length > 0)
                    {
                        row = new object[l.Length + r.Length];
                        l.CopyTo(row, 0);
                        r.CopyTo(row, l.Length);
                    }
                    c.Row = row;
                    if (s.On == null || Test(s.On, c) == true)
                        res.Add(row);
                }
            }
            return res;
        }

        int OwnCol(ScalarExpression e, Src s, Ctx c)
        {
            var r = e is ColumnReferenceExpression cr ? Resolve(cr, c) : null;
            return r != null && r.Up == 0 && r.Idx >= s.Off && r.Idx < s.Off + s.T.Cols.Count ? r.Idx - s.Off : -1;
        }

        // Whether a value is known before the rows of s are joined.
        bool Before(ScalarExpression e, Src s, Ctx c)
        {
            var r = e is ColumnReferenceExpression cr ? Resolve(cr, c) : null;
            return r != null ? r.Up > 0 || r.Idx < s.Off : e is VariableReference || e is Literal;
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
            if (cache.TryGetValue(cr, out object o))
            {
                minDepth = Math.Min(minDepth, c.Depth - ((Res)o).Up);
                return (Res)o;
            }
            var ids = cr.MultiPartIdentifier.Identifiers;
            string col = ids[ids.Count - 1].Value, q = ids.Count > 1 ? ids[ids.Count - 2].Value : null;
            int up = 0;
            for (var x = c; x != null; x = x.Outer, up++)
            {
                Res found = null;
                foreach (var s in x.Srcs.Where(s => q == null || Eq(s.Alias, q)))
                {
                    int i = s.T.Cols.FindIndex(k => Eq(k.Name, col));
                    if (i < 0 && q != null)
                        throw new SqlError($"Invalid column name '{col}'.", 207);
                    if (i >= 0 && found != null)
                        throw new SqlError($"Ambiguous column name '{col}'.", 209);
                    if (i >= 0)
                        found = new Res { Up = up, Idx = s.Off + i, Col = s.T.Cols[i] };
                }
                if (found != null)
                {
                    minDepth = Math.Min(minDepth, x.Depth);
                    cache[cr] = found;
                    return found;
                }
            }
            if (q != null)
                throw new SqlError($"The multi-part identifier \"{string.Join(".", ids.Select(i => i.Value))}\" could not be bound.", 4104);
            throw new SqlError($"Invalid column name '{col}'.", 207);
        }

        // Finds COUNT in a select list (not in subqueries) and any column outside it.
        class AggFinder : TSqlFragmentVisitor
        {
            public bool Found;
            public ColumnReferenceExpression Bare;

            public override void ExplicitVisit(FunctionCall f)
            {
                if (Eq(f.FunctionName.Value, "COUNT"))
                    Found = true;
                else
                    base.ExplicitVisit(f);
            }

            public override void Visit(ColumnReferenceExpression c)
            {
                Bare ??= c;
            }

            public override void ExplicitVisit(ScalarSubquery s)
            {
            }
        }

        void Insert(InsertSpecification spec, Scope sc)
        {
            var t = GetTable(((NamedTableReference)spec.Target).SchemaObject, sc);
            var vs = spec.InsertSource as ValuesInsertSource;
            var cols = spec.Columns.Count > 0 ? spec.Columns.Select(x => t.Find(x.MultiPartIdentifier.Identifiers.Last().Value)).ToList()
                : Enumerable.Range(0, vs?.IsDefaultValues == true ? 0 : t.Cols.Count).Where(i => !t.Cols[i].Identity).ToList();
            var c = Top(sc);
            var rows = vs == null ? Query(((SelectInsertSource)spec.InsertSource).Select, c).Rows
                : vs.IsDefaultValues ? new List<object[]> { new object[0] } : vs.RowValues.Select(rv => rv.ColumnValues.Select(e => Eval(e, c)).ToArray()).ToList();
            if (cols.Any(i => t.Cols[i].Identity))
                throw new SqlError($"Cannot insert explicit value for identity column in table '{t.Name}' when IDENTITY_INSERT is set to OFF.", 544);
            var add = new List<object[]>();
            foreach (var r in rows)
            {
                if (r.Length != cols.Count)
                    throw new SqlError("Column name or number of supplied values does not match table definition.", 213);
                var n = t.Cols.Select(x => x.Default == null ? null : Eval(x.Default, c)).ToArray();
                for (int i = 0; i < cols.Count; i++)
                    n[cols[i]] = r[i];
                for (int i = 0; i < n.Length; i++)
                {
                    if (t.Cols[i].Identity)
                    {
                        n[i] = scopeIdentity = t.NextIdent;
                        t.NextIdent += t.Cols[i].Step;
                    }
                    n[i] = Store(t, i, n[i]);
                }
                add.Add(n);
            }
            t.Add(add);
            Count(add.Count, sc);
        }

        // A value converted for a column, as INSERT and UPDATE store it.
        static object Store(Table t, int i, object v)
        {
            var col = t.Cols[i];
            v = Conv(v, col.Type);
            if (v == null && col.NotNull)
                throw new SqlError($"Cannot insert the value NULL into column '{col.Name}', table '{t.Name}'; column does not allow nulls.", 515);
            if (v is string s && col.Len > 0 && s.Length > col.Len)
            {
                if (s.TrimEnd(' ').Length > col.Len)
                    throw new SqlError($"String or binary data would be truncated in table '{t.Name}', column '{col.Name}'. Truncated value: '{s.Substring(0, col.Len)}'.", 2628);
                v = s.Substring(0, col.Len);
            }
            return v;
        }

        // The rows of an UPDATE or DELETE target that its WHERE clause keeps.
        List<object[]> Targets(TableReference target, WhereClause where, Scope sc, out Ctx c)
        {
            var n = target as NamedTableReference ?? throw new SqlError("The stand-in does not support this target.", 40000);
            c = new Ctx { Scope = sc, Outer = Top(sc), Depth = 1 };
            c.Srcs.Add(new Src { Alias = n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value, T = GetTable(n.SchemaObject, sc) });
            var res = new List<object[]>();
            foreach (var r in c.Srcs[0].T.Rows)
            {
                c.Row = r;
                if (where == null || Test(where.SearchCondition, c) == true)
                    res.Add(r);
            }
            return res;
        }

        void Update(UpdateSpecification spec, Scope sc)
        {
            if (spec.FromClause != null || spec.TopRowFilter != null)
                throw new SqlError("The stand-in does not support UPDATE with FROM or TOP.", 40000);
            var rows = Targets(spec.Target, spec.WhereClause, sc, out Ctx c);
            var t = c.Srcs[0].T;
            var news = new List<object[]>();
            foreach (var r in rows)
            {
                c.Row = r;
                var n = (object[])r.Clone();
                foreach (var a in spec.SetClauses.Select(x => x as AssignmentSetClause ?? throw new SqlError("The stand-in does not support this SET.", 40000)))
                {
                    int i = a.Column != null ? t.Find(a.Column.MultiPartIdentifier.Identifiers.Last().Value) : -1;
                    object v = Compound(a.AssignmentKind, i >= 0 ? r[i] : a.Variable != null ? GetVar(sc, a.Variable.Name).Val : null, Eval(a.NewValue, c));
                    if (i >= 0 && t.Cols[i].Identity)
                        throw new SqlError($"Cannot update identity column '{t.Cols[i].Name}'.", 8102);
                    if (i >= 0)
                        n[i] = v = Store(t, i, v);
                    if (a.Variable != null)
                        Assign(GetVar(sc, a.Variable.Name), v);
                }
                news.Add(n);
            }
            for (int i = 0; i < rows.Count; i++)
                news[i].CopyTo(rows[i], 0);
            t.Index = null;
            Count(rows.Count, sc);
        }

        void Delete(DeleteSpecification spec, Scope sc)
        {
            if (spec.FromClause != null || spec.TopRowFilter != null)
                throw new SqlError("The stand-in does not support DELETE with FROM or TOP.", 40000);
            var gone = new HashSet<object[]>(Targets(spec.Target, spec.WhereClause, sc, out Ctx c), ReferenceEqualityComparer.Instance);
            c.Srcs[0].T.Rows.RemoveAll(gone.Contains);
            c.Srcs[0].T.Index = null;
            Count(gone.Count, sc);
        }
    }
}
