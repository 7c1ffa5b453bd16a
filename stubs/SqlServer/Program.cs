// Stand-in for SQL Server (stubs/SqlServer), which cannot be had on these machines.
// It listens on 127.0.0.1 on the given ports, speaks TDS 7.4 to System.Data.SqlClient (TdsConnection.cs) and keeps
// each database in its own SQLite file in the data folder, made from the schema folder's T-SQL the first time the
// database is opened (Databases.cs). The T-SQL the code sends is rewritten for SQLite (TSqlRewriter.cs).
//   dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --data <folder> --schema schema --port 7366 --port 85
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            var ports = new List<int>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--data": Databases.DataFolder = Path.GetFullPath(args[i + 1]); break;
                    case "--schema": Databases.SchemaFolder = Path.GetFullPath(args[i + 1]); break;
                    case "--port": ports.Add(int.Parse(args[i + 1])); break;
                }
            }
            if (Databases.DataFolder == null || Databases.SchemaFolder == null || ports.Count == 0)
            {
                Console.Error.WriteLine("usage: SqlServer --data <folder> --schema <folder> --port <port> [--port <port> ...]");
                return 2;
            }
            Directory.CreateDirectory(Databases.DataFolder);
            var listeners = new List<TcpListener>();
            foreach (int port in ports)
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listeners.Add(listener);
            }
            foreach (var listener in listeners)
            {
                new Thread(() => Accept(listener)) { IsBackground = true }.Start();
            }
            Console.WriteLine("SqlServer stand-in listening on 127.0.0.1 port " + string.Join(", ", ports) + "; data " + Databases.DataFolder + ", schema " + Databases.SchemaFolder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(new TdsConnection(client).Run) { IsBackground = true }.Start();
            }
        }
    }
}
