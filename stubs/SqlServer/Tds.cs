// Stand-in for Microsoft SQL Server: the TDS 7.4 network layer (pre-login, login, SQL batches, sp_executesql RPC).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServer
{
    public class TdsServer
    {
        private TcpListener listener;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private int lastSpid = 50;

        public int Port { get; private set; }
        public Engine Engine { get; } = new Engine();

        public static TdsServer Start(int port)
        {
            TdsServer server = new TdsServer();
            server.listener = new TcpListener(IPAddress.Loopback, port);
            server.listener.Start();
            server.Port = ((IPEndPoint)server.listener.LocalEndpoint).Port;
            new Thread(server.AcceptLoop) { IsBackground = true, Name = "TDS listener" }.Start();
            return server;
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient c in clients)
                {
                    c.Close();
                }
                clients.Clear();
            }
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                lock (clients)
                {
                    clients.Add(client);
                }
                // Session ids count up from 51 over the life of the server and are never handed
                // out again, while SQL Server reuses the ids of closed sessions.
                TdsConnection conn = new TdsConnection(Engine, client, Interlocked.Increment(ref lastSpid));
                new Thread(() => Serve(conn, client)) { IsBackground = true, Name = "TDS connection" }.Start();
            }
        }

        private void Serve(TdsConnection conn, TcpClient client)
        {
            try
            {
                conn.Run();
            }
            catch (Exception)
            {
            }
            finally
            {
                client.Close();
                lock (clients)
                {
                    clients.Remove(client);
                }
            }
        }
    }
}
