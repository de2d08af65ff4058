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
        internal int NextId = 1000;

        public void EnsureDatabase(string name)
        {
            Dbs.TryAdd(name, new Db());
        }

        public Session OpenSession(string database)
        {
            return new Session { Engine = this, Database = database };
        }

        internal Db GetDb(string name)
        {
            return Dbs.TryGetValue(name, out Db db) ? db : throw new SqlError($"Database '{name}' does not exist.", 911);
        }
    }

    internal class Db
    {
        public Dictionary<string, Table> Tables = new Dictionary<string, Table>(Session.CI);
        public Dictionary<string, (int Id, ProcedureStatementBody Body)> Procs = new Dictionary<string, (int, ProcedureStatementBody)>(Session.CI);
    }

    internal class TCol : Column
    {
        public bool Identity;
    }

    internal class Var
    {
        public ColType Type;
        public object Val;
    }

    internal class Table
    {
        public int Id;
        public List<TCol> Cols = new List<TCol>();
        public List<object[]> Rows = new List<object[]>();
        public long NextIdent = 1;
        // Per column: rows by Session.Key of their value; cleared when rows change other than by Add.
        public Dictionary<int, Dictionary<string, List<object[]>>> Index = new Dictionary<int, Dictionary<string, List<object[]>>>();

        public void Add(List<object[]> rows)
        {
            Rows.AddRange(rows);
            foreach (var x in Index)
                Put(x.Value, x.Key, rows);
        }

        public Dictionary<string, List<object[]>> Lookup(int col)
        {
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
    }

    internal class Scope
    {
        public Db Db;
        public bool InProc;
        public Dictionary<string, Var> Vars = new Dictionary<string, Var>(Session.CI);
    }

    public partial class Session
    {
        public Engine Engine;
        public string Database;
        internal static readonly StringComparer CI = StringComparer.OrdinalIgnoreCase;
        object scopeIdentity;
        IResultSink sink;

        internal static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        static SqlError No(string what) => new SqlError($"The stand-in does not support {what}.");

        public void Execute(string sql, IDictionary<string, object> parameters, IResultSink sink)
        {
            this.sink = sink;
            try
            {
                var sc = new Scope { Db = Engine.GetDb(Database) };
                foreach (var p in parameters)
                    sc.Vars[p.Key] = new Var { Val = p.Value, Type = TypeOfValue(p.Value) ?? ColType.NVarChar };
                RunBatch(sql, sc);
            }
            catch (Exception ex) when (ex is not SqlError)
            {
                throw new SqlError("Stand-in engine failure: " + ex.Message);
            }
        }

        void RunBatch(string sql, Scope sc)
        {
            // ScriptDom splits the script on GO lines into batches, so this stub runs GO, which
            // SQL Server itself rejects as a syntax error.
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

        // The context of a statement's expressions; a statement starts with no cached bindings and subqueries.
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
                    return Test(i.Predicate, Top(sc)) == true ? Exec(i.ThenStatement, sc) : i.ElseStatement != null && Exec(i.ElseStatement, sc);
                case WhileStatement w:
                    while (Test(w.Predicate, Top(sc)) == true && !Exec(w.Statement, sc))
                    {
                    }
                    return false;
                case BreakStatement _:
                    return true;
                case DeclareVariableStatement d:
                    foreach (var e in d.Declarations)
                    {
                        // A repeated declaration keeps the existing variable, whereas SQL Server
                        // rejects declaring a name twice in one batch.
                        sc.Vars.TryAdd(e.VariableName.Value, new Var { Type = MapType(e.DataType) });
                        if (e.Value != null)
                            Assign(sc.Vars[e.VariableName.Value], Eval(e.Value, Top(sc)));
                    }
                    break;
                case SetVariableStatement sv:
                    Assign(sc.Vars[sv.Variable.Name], Eval(sv.Expression, Top(sc)), sv.AssignmentKind);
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
                    CreateTable(ct.SchemaObjectName, ct.Definition.ColumnDefinitions.Select(c => new TCol
                    {
                        Name = c.ColumnIdentifier.Value, Type = MapType(c.DataType), Identity = c.IdentityOptions != null
                    }).ToList(), sc);
                    break;
                case DropTableStatement dt:
                    foreach (var o in dt.Objects)
                        if (!DbOf(o, sc).Tables.Remove(o.BaseIdentifier.Value) && !dt.IsIfExists)
                            throw NoObject(o);
                    break;
                case ProcedureStatementBody pb:
                    var name = pb.ProcedureReference.Name;
                    // An existing procedure of that name is replaced under a new id, whereas SQL
                    // Server's CREATE PROCEDURE fails on an existing name.
                    DbOf(name, sc).Procs[name.BaseIdentifier.Value] = (++Engine.NextId, pb);
                    break;
                case ExecuteStatement ex:
                    Execute(ex.ExecuteSpecification, sc);
                    break;
                default:
                    throw No(s.GetType().Name);
            }
            return false;
        }

        static ColType MapType(DataTypeReference dt)
        {
            // Only int, float, varchar, nvarchar and varbinary are accepted; lengths are ignored
            // and varchar is held as Unicode. SQL Server has many more types and enforces lengths.
            return ((SqlDataTypeReference)dt).SqlDataTypeOption switch
            {
                SqlDataTypeOption.Int => ColType.Int,
                SqlDataTypeOption.Float => ColType.Float,
                SqlDataTypeOption.NVarChar or SqlDataTypeOption.VarChar => ColType.NVarChar,
                SqlDataTypeOption.VarBinary => ColType.VarBinary,
                var o => throw No("the type " + o)
            };
        }

        Table CreateTable(SchemaObjectName name, List<TCol> cols, Scope sc)
        {
            var t = new Table { Id = ++Engine.NextId, Cols = cols };
            // A name already in use makes Dictionary.Add throw, which Execute turns into error
            // 50000, where SQL Server raises 2714.
            DbOf(name, sc).Tables.Add(name.BaseIdentifier.Value, t);
            return t;
        }

        void Execute(ExecuteSpecification spec, Scope sc)
        {
            var c = Top(sc);
            if (spec.ExecutableEntity is ExecutableStringList sl)
            {
                RunBatch(string.Concat(sl.Strings.Select(x => Str(Eval(x, c)))), new Scope { Db = sc.Db, InProc = sc.InProc });
                return;
            }
            var pr = (ExecutableProcedureReference)spec.ExecutableEntity;
            var name = pr.ProcedureReference.ProcedureReference.Name;
            var db = DbOf(name, sc);
            var body = db.Procs.TryGetValue(name.BaseIdentifier.Value, out var p) ? p.Body
                : throw new SqlError($"Could not find stored procedure '{name.BaseIdentifier.Value}'.");
            var ns = new Scope { Db = db, InProc = true };
            // Parameter defaults are ignored, omitted parameters stay null and OUTPUT values are
            // not copied back, unlike SQL Server.
            foreach (var d in body.Parameters)
                ns.Vars[d.VariableName.Value] = new Var { Type = MapType(d.DataType) };
            for (int i = 0; i < pr.Parameters.Count; i++)
            {
                var a = pr.Parameters[i];
                Assign(ns.Vars[a.Variable?.Name ?? body.Parameters[i].VariableName.Value], Eval(a.ParameterValue, c));
            }
            ExecList(body.StatementList.Statements, ns);
        }

        Db DbOf(SchemaObjectName n, Scope sc)
        {
            return n.DatabaseIdentifier != null ? Engine.GetDb(n.DatabaseIdentifier.Value) : sc.Db;
        }

        static SqlError NoObject(SchemaObjectName n)
        {
            return new SqlError($"Invalid object name '{string.Join(".", n.Identifiers.Select(i => i.Value))}'.", 208);
        }

        // A table of the database, or sys.tables (its names).
        Table GetTable(SchemaObjectName n, Scope sc)
        {
            Db db = DbOf(n, sc);
            if (Eq(n.SchemaIdentifier?.Value, "sys"))
                return new Table { Cols = { new TCol { Name = "name", Type = ColType.NVarChar } }, Rows = db.Tables.Keys.Select(k => new object[] { k }).ToList() };
            return db.Tables.TryGetValue(n.BaseIdentifier.Value, out Table t) ? t : throw NoObject(n);
        }

        // OBJECT_ID: a name such as X, dbo.X or [X]; type U a table, P a procedure.
        object ObjectId(string name, string type, Scope sc)
        {
            // Any database or schema prefix is dropped, so the lookup stays in the current
            // database, unlike SQL Server's OBJECT_ID.
            name = name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']');
            if (type != "P" && sc.Db.Tables.TryGetValue(name, out Table t))
                return t.Id;
            return type != "U" && sc.Db.Procs.TryGetValue(name, out var p) ? p.Id : null;
        }

        static void Assign(Var v, object val, AssignmentKind k = AssignmentKind.Equals)
        {
            v.Val = Conv(Compound(k, v.Val, val), v.Type);
        }

        // The value of an assignment: =, += or -=.
        static object Compound(AssignmentKind k, object old, object val)
        {
            return k == AssignmentKind.Equals ? val
                : Arith(k == AssignmentKind.AddEquals ? BinaryExpressionType.Add : k == AssignmentKind.SubtractEquals ? BinaryExpressionType.Subtract : throw No(k.ToString()), old, val);
        }
    }
}
