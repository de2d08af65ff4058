// Stand-in for Microsoft SQL Server: listens on 127.0.0.1 and speaks enough TDS 7.4 for the project's clients.
using System;
using System.Threading;

namespace SqlServer
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            TdsServer server = TdsServer.Start(port);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
