// Stand-in for the M-Files Web Service: starts the server on 127.0.0.1.
// Usage: MFilesServer.exe [--port 8090] [--data vault.json]
using System;
using System.IO;
using System.Threading;

namespace MFilesServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = 8090;
            var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vault.json");
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                {
                    port = int.Parse(args[i + 1]);
                }
                else if (args[i] == "--data")
                {
                    data = args[i + 1];
                }
            }

            var server = new Server(VaultData.Load(data), port);
            server.Start();
            Console.WriteLine($"M-Files Web Service stand-in: vault '{server.Vault.Name}' at {server.ServiceUrl}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
