// Stand-in for SQL Server (Kentico's database), which can't be had here. A TDS 7.4 server on 127.0.0.1 that
// answers the managed SqlClient (Mono's): PRELOGIN without encryption, LOGIN7 checked against the users given,
// SQL batches, RPC sp_executesql, transaction-manager requests, reset-connection and attention. Each Initial
// Catalog is one SQLite file in the data folder, and the statements are handed on to SQLite (Microsoft.Data.Sqlite).
// It translates only what EF6's SQL Server provider, DbMigrator and the plug-ins send (see TSql.cs), not all of
// T-SQL; a statement it can't run is logged to stderr and answered with an ERROR token.
//
// Usage: dotnet SqlServer.dll --port PORT --data FOLDER --user NAME:PASSWORD [--user ...] [--trace]
//        (--trace logs every statement received to stderr)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    internal sealed class Options
    {
        public int Port = 14333;
        public string DataFolder = "data";
        public Dictionary<string, string> Users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public bool Trace;
    }

    internal static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            var options = new Options();
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": options.Port = int.Parse(args[++i]); break;
                    case "--data": options.DataFolder = args[++i]; break;
                    case "--trace": options.Trace = true; break;
                    case "--user":
                        var pair = args[++i];
                        var colon = pair.IndexOf(':');
                        if (colon <= 0) goto default;
                        options.Users[pair.Substring(0, colon)] = pair.Substring(colon + 1);
                        break;
                    default:
                        Console.Error.WriteLine("usage: SqlServer --port PORT --data FOLDER --user NAME:PASSWORD [--user ...] [--trace]");
                        return 2;
                }
            }
            Directory.CreateDirectory(options.DataFolder);

            var listener = new TcpListener(IPAddress.Loopback, options.Port);
            listener.Start();
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{options.Port}, data in {Path.GetFullPath(options.DataFolder)}");
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => new TdsSession(client, options).Run());
            }
        }
    }
}
