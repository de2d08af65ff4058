// Stand-in for Microsoft SQL Server: the T-SQL engine, on tables held in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServer
{
    public enum ColType { Int, BigInt, Float, NVarChar, VarBinary }

    public class Column
    {
        public string Name;
        public ColType Type;
    }

    // Values in rows: null, int, long, double, string or byte[].
    public class ResultSet
    {
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
    }

    // An error that the client raises as SqlException.
    public class SqlError : Exception
    {
        public int Number { get; }

        public SqlError(string message, int number = 50000) : base(message)
        {
            Number = number;
        }
    }

    // What a batch gives back, in the order it happens.
    public interface IResultSink
    {
        void Rows(ResultSet rs);
        void Count(int rows, bool inProc);
    }

    public class Engine
    {
        internal readonly Dictionary<string, Db> Dbs = new Dictionary<string, Db>(Session.CI);
        internal int NextId = 1977058079;

        public void EnsureDatabase(string name)
        {
            if (!Dbs.ContainsKey(name))
                Dbs[name] = new Db();
        }

        public Session OpenSession(string database)
        {
            return new Session { Engine = this, Database = database };
        }

        internal Db GetDb(string name)
        {
            if (Dbs.TryGetValue(name, out Db db))
                return db;
            throw new SqlError($"Database '{name}' does not exist. Make sure that the name is entered correctly.", 911);
        }
    }

    internal class Db
    {
        public Dictionary<string, Table> Tables = new Dictionary<string, Table>(Session.CI);
        public Dictionary<string, Proc> Procs = new Dictionary<string, Proc>(Session.CI);
    }

    internal class TCol
    {
        public string Name;
        public ColType Type;
        public int Len = -1;
        public bool Identity, NotNull;
        public long Seed = 1, Step = 1;
        public ScalarExpression Default;
    }

    internal class Var : TCol
    {
        public object Val;
    }

    internal class Table
    {
        public string Name;
        public int Id;
        public List<TCol> Cols = new List<TCol>();
        public List<object[]> Rows = new List<object[]>();
        public long NextIdent;
        // Per column: rows by Session.Key of their value; dropped when rows change other than by Add.
        public Dictionary<int, Dictionary<string, List<object[]>>> Index;

        public void Add(List<object[]> rows)
        {
            Rows.AddRange(rows);
            foreach (var x in Index ?? new Dictionary<int, Dictionary<string, List<object[]>>>())
                Put(x.Value, x.Key, rows);
        }

        public Dictionary<string, List<object[]>> Lookup(int col)
        {
            Index ??= new Dictionary<int, Dictionary<string, List<object[]>>>();
            if (!Index.TryGetValue(col, out var map))
                Put(Index[col] = map = new Dictionary<string, List<object[]>>(), col, Rows);
            return map;
        }

        static void Put(Dictionary<string, List<object[]>> map, int col, List<object[]> rows)
        {
            foreach (var r in rows)
            {
                string k = Session.Key(r[col]);
                if (!map.TryGetValue(k, out var l))
                    map[k] = l = new List<object[]>();
                l.Add(r);
            }
        }

        public int Find(string name)
        {
            int i = Cols.FindIndex(c => Session.Eq(c.Name, name));
            return i >= 0 ? i : throw new SqlError($"Invalid column name '{name}'.", 207);
        }
    }

    internal class Proc
    {
        public int Id;
        public Db Db;
        public ProcedureStatementBody Body;
    }

    internal class Scope
    {
        public Db Db;
        public bool InProc;
        public Dictionary<string, Var> Vars = new Dictionary<string, Var>(Session.CI);
        public HashSet<TSqlFragment> Declared = new HashSet<TSqlFragment>();
    }

    public partial class Session
    {
        public Engine Engine;
        public string Database;
        internal static readonly StringComparer CI = StringComparer.OrdinalIgnoreCase;
        object scopeIdentity;
        IResultSink sink;
        int depth;

        internal static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public void Execute(string sql, IDictionary<string, object> parameters, IResultSink sink)
        {
            this.sink = sink;
            depth = 0;
            try
            {
                var sc = new Scope { Db = Engine.GetDb(Database) };
                foreach (var p in parameters ?? new Dictionary<string, object>())
                    sc.Vars[p.Key.StartsWith("@") ? p.Key : "@" + p.Key] = new Var { Val = p.Value, Type = TypeOfValue(p.Value) ?? ColType.NVarChar };
                RunBatch(sql, sc);
            }
            catch (Exception ex) when (ex is not SqlError)
            {
                throw new SqlError("Stand-in engine failure: " + ex.Message);
            }
            finally
            {
                cache.Clear();
            }
        }

        void RunBatch(string sql, Scope sc)
        {
            var tree = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out IList<ParseError> errs);
            if (errs.Count > 0)
                throw new SqlError(errs[0].Message, 102);
            foreach (var b in tree.Batches)
                ExecList(b.Statements, sc);
        }

        // Runs statements; true when a BREAK ends them.
        bool ExecList(IList<TSqlStatement> list, Scope sc)
        {
            return list.Any(s => Exec(s, sc));
        }

        Ctx Top(Scope sc)
        {
            cache.Clear();
            return new Ctx { Scope = sc };
        }

        void Count(int n, Scope sc)
        {
            sink.Count(n, sc.InProc);
        }

        bool Exec(TSqlStatement s, Scope sc)
        {
            switch (s)
            {
                case BeginEndBlockStatement b:
                    return ExecList(b.StatementList.Statements, sc);
                case IfStatement i:
                    if (Test(i.Predicate, Top(sc)) == true)
                        return Exec(i.ThenStatement, sc);
                    return i.ElseStatement != null && Exec(i.ElseStatement, sc);
                case WhileStatement w:
                    while (Test(w.Predicate, Top(sc)) == true && !Exec(w.Statement, sc))
                    {
                    }
                    return false;
                case BreakStatement _:
                    return true;
                case SetOnOffStatement _:
                    break;
                case DeclareVariableStatement d:
                    foreach (var e in d.Declarations)
                    {
                        string n = e.VariableName.Value;
                        if (sc.Declared.Add(e) && sc.Vars.ContainsKey(n))
                            throw new SqlError($"The variable name '{n}' has already been declared. Variable names must be unique within a query batch or stored procedure.", 134);
                        if (!sc.Vars.ContainsKey(n))
                            sc.Vars[n] = (Var)MapType(e.DataType, 1, new Var());
                        if (e.Value != null)
                            Assign(sc.Vars[n], Eval(e.Value, Top(sc)));
                    }
                    break;
                case SetVariableStatement sv:
                    var v = GetVar(sc, sv.Variable.Name);
                    Assign(v, Compound(sv.AssignmentKind, v.Val, Eval(sv.Expression, Top(sc))));
                    break;
                case SelectStatement sel:
                    Select(sel, sc);
                    break;
                case InsertStatement ins:
                    Insert(ins.InsertSpecification, sc);
                    break;
                case UpdateStatement up:
                    Update(up.UpdateSpecification, sc);
                    break;
                case DeleteStatement del:
                    Delete(del.DeleteSpecification, sc);
                    break;
                case CreateTableStatement ct:
                    CreateTable(ct.SchemaObjectName, ct.Definition.ColumnDefinitions.Select(MakeCol).ToList(), sc);
                    break;
                case DropTableStatement dt:
                    foreach (var o in dt.Objects)
                        if (!DbOf(o, sc).Tables.Remove(o.BaseIdentifier.Value) && !dt.IsIfExists)
                            throw new SqlError($"Cannot drop the table '{NameOf(o)}', because it does not exist or you do not have permission.", 3701);
                    break;
                case CreateProcedureStatement _:
                case CreateOrAlterProcedureStatement _:
                    var pb = (ProcedureStatementBody)s;
                    var db = DbOf(pb.ProcedureReference.Name, sc);
                    string pn = pb.ProcedureReference.Name.BaseIdentifier.Value;
                    if (s is CreateProcedureStatement && (db.Procs.ContainsKey(pn) || db.Tables.ContainsKey(pn)))
                        throw new SqlError($"There is already an object named '{pn}' in the database.", 2714);
                    db.Procs[pn] = new Proc { Db = db, Body = pb, Id = db.Procs.TryGetValue(pn, out Proc old) ? old.Id : ++Engine.NextId };
                    break;
                case ExecuteStatement ex:
                    Execute(ex.ExecuteSpecification, sc);
                    break;
                default:
                    throw new SqlError($"The stand-in does not support the statement {s.GetType().Name}.", 40000);
            }
            return false;
        }

        internal static TCol MapType(DataTypeReference dt, int defLen, TCol c)
        {
            var s = dt as SqlDataTypeReference;
            switch (s?.SqlDataTypeOption)
            {
                case SqlDataTypeOption.Int: case SqlDataTypeOption.SmallInt: case SqlDataTypeOption.TinyInt: case SqlDataTypeOption.Bit:
                    c.Type = ColType.Int; break;
                case SqlDataTypeOption.BigInt:
                    c.Type = ColType.BigInt; break;
                case SqlDataTypeOption.Float: case SqlDataTypeOption.Real: case SqlDataTypeOption.Decimal: case SqlDataTypeOption.Numeric:
                    c.Type = ColType.Float; break;
                case SqlDataTypeOption.NVarChar: case SqlDataTypeOption.VarChar: case SqlDataTypeOption.NChar: case SqlDataTypeOption.Char:
                case SqlDataTypeOption.NText: case SqlDataTypeOption.Text:
                    c.Type = ColType.NVarChar;
                    c.Len = s.Parameters.Count > 0 ? (s.Parameters[0] is MaxLiteral ? -1 : int.Parse(s.Parameters[0].Value)) : s.SqlDataTypeOption == SqlDataTypeOption.NText || s.SqlDataTypeOption == SqlDataTypeOption.Text ? -1 : defLen;
                    break;
                case SqlDataTypeOption.VarBinary:
                    c.Type = ColType.VarBinary; break;
                default:
                    throw new SqlError($"Cannot find data type {dt?.Name?.BaseIdentifier?.Value}.", 2715);
            }
            return c;
        }

        TCol MakeCol(ColumnDefinition cd)
        {
            var c = MapType(cd.DataType, 1, new TCol());
            c.Name = cd.ColumnIdentifier.Value;
            c.Default = cd.DefaultConstraint?.Expression;
            c.Identity = cd.IdentityOptions != null;
            if (c.Identity && cd.IdentityOptions.IdentitySeed != null)
            {
                c.Seed = Convert.ToInt64(Eval(cd.IdentityOptions.IdentitySeed, new Ctx()));
                c.Step = Convert.ToInt64(Eval(cd.IdentityOptions.IdentityIncrement, new Ctx()));
            }
            c.NotNull = c.Identity || cd.Constraints.Any(k => k is NullableConstraintDefinition n && !n.Nullable || k is UniqueConstraintDefinition u && u.IsPrimaryKey);
            return c;
        }

        Table CreateTable(SchemaObjectName name, List<TCol> cols, Scope sc)
        {
            Db db = DbOf(name, sc);
            string n = name.BaseIdentifier.Value;
            if (db.Tables.ContainsKey(n) || db.Procs.ContainsKey(n))
                throw new SqlError($"There is already an object named '{n}' in the database.", 2714);
            var dup = cols.GroupBy(c => c.Name, CI).FirstOrDefault(g => g.Count() > 1);
            if (dup != null)
                throw new SqlError($"Column names in each table must be unique. Column name '{dup.Key}' in table '{n}' is specified more than once.", 2705);
            return db.Tables[n] = new Table { Name = n, Id = ++Engine.NextId, Cols = cols, NextIdent = cols.FirstOrDefault(c => c.Identity)?.Seed ?? 1 };
        }

        void Execute(ExecuteSpecification spec, Scope sc)
        {
            if (spec.ExecutableEntity is ExecutableStringList sl)
            {
                var c = Top(sc);
                RunBatch(string.Concat(sl.Strings.Select(x => Str(Eval(x, c)))), new Scope { Db = sc.Db, InProc = sc.InProc });
                return;
            }
            var pr = (ExecutableProcedureReference)spec.ExecutableEntity;
            var name = pr.ProcedureReference.ProcedureReference.Name;
            if (!DbOf(name, sc).Procs.TryGetValue(name.BaseIdentifier.Value, out Proc p))
                throw new SqlError($"Could not find stored procedure '{NameOf(name)}'.", 2812);
            var ns = new Scope { Db = p.Db, InProc = true };
            var pars = p.Body.Parameters;
            string pn = name.BaseIdentifier.Value;
            var ctx = Top(sc);
            for (int i = 0; i < pr.Parameters.Count; i++)
            {
                var a = pr.Parameters[i];
                var pp = a.Variable == null ? pars.ElementAtOrDefault(i) : pars.FirstOrDefault(x => Eq(x.VariableName.Value, a.Variable.Name));
                if (pp == null)
                    throw new SqlError(a.Variable == null ? $"Procedure or function {pn} has too many arguments specified." : $"{a.Variable.Name} is not a parameter for procedure {pn}.", 8144);
                Assign(ns.Vars[pp.VariableName.Value] = MapType(pp.DataType, 1, new Var()) as Var, Eval(a.ParameterValue, ctx));
            }
            foreach (var pp in pars.Where(x => !ns.Vars.ContainsKey(x.VariableName.Value)))
            {
                if (pp.Value == null)
                    throw new SqlError($"Procedure or function '{pn}' expects parameter '{pp.VariableName.Value}', which was not supplied.", 201);
                Assign(ns.Vars[pp.VariableName.Value] = MapType(pp.DataType, 1, new Var()) as Var, Eval(pp.Value, Top(ns)));
            }
            if (++depth > 32)
                throw new SqlError("Maximum stored procedure, function, trigger, or view nesting level exceeded (limit 32).", 217);
            ExecList(p.Body.StatementList.Statements, ns);
            depth--;
        }

        Db DbOf(SchemaObjectName n, Scope sc)
        {
            return n.DatabaseIdentifier != null ? Engine.GetDb(n.DatabaseIdentifier.Value) : sc.Db;
        }

        static string NameOf(SchemaObjectName n)
        {
            return string.Join(".", n.Identifiers.Select(i => i.Value));
        }

        Table GetTable(SchemaObjectName n, Scope sc)
        {
            Db db = DbOf(n, sc);
            string schema = n.SchemaIdentifier?.Value ?? "dbo";
            if (Eq(schema, "sys") && Eq(n.BaseIdentifier.Value, "tables"))
                return new Table
                {
                    Cols = { new TCol { Name = "name", Type = ColType.NVarChar }, new TCol { Name = "object_id", Type = ColType.Int } },
                    Rows = db.Tables.Values.Select(x => new object[] { x.Name, x.Id }).ToList()
                };
            if (Eq(schema, "dbo") && db.Tables.TryGetValue(n.BaseIdentifier.Value, out Table tb))
                return tb;
            throw new SqlError($"Invalid object name '{NameOf(n)}'.", 208);
        }

        // OBJECT_ID: names such as X, dbo.X, [X], db.dbo.X; type U a table, P a procedure.
        object ObjectId(string name, string type, Scope sc)
        {
            var parts = new List<string> { "" };
            for (int i = 0; name != null && i < name.Length; i++)
            {
                if (name[i] == '.')
                    parts.Add("");
                else if (name[i] == '[')
                    for (i++; i < name.Length && (name[i] != ']' || i + 1 < name.Length && name[i + 1] == ']' && ++i > 0); i++)
                        parts[parts.Count - 1] += name[i];
                else
                    parts[parts.Count - 1] += name[i];
            }
            int k = parts.Count;
            Db db = sc.Db;
            if (name == null || k > 3 || k == 3 && !Engine.Dbs.TryGetValue(parts[0], out db) || k > 1 && parts[k - 2] != "" && !Eq(parts[k - 2], "dbo"))
                return null;
            type = type?.Trim().ToUpperInvariant();
            if ((type == null || type == "U") && db.Tables.TryGetValue(parts[k - 1].Trim(), out Table t))
                return t.Id;
            if ((type == null || type == "P") && db.Procs.TryGetValue(parts[k - 1].Trim(), out Proc p))
                return p.Id;
            return null;
        }

        static Var GetVar(Scope sc, string name)
        {
            return sc.Vars.TryGetValue(name, out Var v) ? v : throw new SqlError($"Must declare the scalar variable \"{name}\".", 137);
        }

        static void Assign(Var v, object val)
        {
            val = Conv(val, v.Type);
            v.Val = val is string s && v.Len > 0 && s.Length > v.Len ? s.Substring(0, v.Len) : val;
        }

        object Compound(AssignmentKind k, object old, object val)
        {
            return k == AssignmentKind.AddEquals ? Arith(BinaryExpressionType.Add, old, val)
                : k == AssignmentKind.SubtractEquals ? Arith(BinaryExpressionType.Subtract, old, val) : val;
        }
    }
}
