// Stand-in for SQL Server, which can't be had here: a small TDS 7.4 server for System.Data.SqlClient
// that hands every statement to SQLite through Mono.Data.Sqlite. It accepts any login, listens on
// 127.0.0.1 only and keeps one SQLite connection per client connection, all on one database file.
// Start: mono SqlServerStandIn.exe PORT DBFILE
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public class SqlServerStandIn
    {
        readonly TcpListener listener;
        readonly string dbFile;
        // Procedures stored by CREATE PROCEDURE batches: name to body.
        readonly Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public SqlServerStandIn(int port, string dbFile)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.dbFile = dbFile;
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                new Thread(() => new TdsSession(client, dbFile, procedures).Run()) { IsBackground = true }.Start();
            }
        }

        static void Main(string[] args)
        {
            new SqlServerStandIn(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + args[0] + ", database " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
