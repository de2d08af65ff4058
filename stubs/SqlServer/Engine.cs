// Stand-in for Microsoft SQL Server: the T-SQL engine, on tables held in memory.
using System;
using System.Collections.Generic;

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
        public void EnsureDatabase(string name)
        {
            throw new NotImplementedException();
        }

        public Session OpenSession(string database)
        {
            return new Session { Engine = this, Database = database };
        }
    }

    public class Session
    {
        public Engine Engine;
        public string Database;

        public void Execute(string sql, IDictionary<string, object> parameters, IResultSink sink)
        {
            throw new NotImplementedException();
        }
    }
}
