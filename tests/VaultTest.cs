using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Host;
using MFilesServer;
using PriraTor.Connectors.MFiles.Lib;
using PriraTor.Connectors.Sdk.Core;
using Xunit;

// The client's dialogs share one display, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MFiles.Tests
{
    /// <summary>
    /// Each test gets its own M-Files server stand-in on a free loopback port, loaded from the
    /// shipped data file, and connectors loaded as the host loads them.
    /// </summary>
    public abstract class VaultTest : IDisposable
    {
        protected static readonly string Folder = Path.GetDirectoryName(typeof(VaultTest).Assembly.Location);

        protected readonly Server Server;

        protected VaultTest()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Server = new Server(VaultData.Load(Path.Combine(Folder, "vault.json")), port);
            Server.Start();
        }

        /// <summary>The connector ("Client" or "Service"), signed in as alice unless a setting says otherwise.</summary>
        protected ConnectorHost Load(string side, params string[] settings)
        {
            var host = new ConnectorHost(Path.Combine(Folder, $"PriraTor.Connectors.MFiles.{side}.dll"));
            ConnectorHost.Apply(host.ConnectionSettings, new[] { "ServiceUrl=" + Server.ServiceUrl, "AuthenticationType=Credentials", "Username=alice", "Password=alice-pass", "VaultName=Sample Vault" }
                .Concat(settings).Select(s => s.Split(new[] { '=' }, 2)).GroupBy(s => s[0]).ToDictionary(g => g.Key, g => g.Last()[1]));
            return host;
        }

        /// <summary>A vault client of its own, signed in as this user.</summary>
        protected ClientWrapper SignIn(string user, string password)
        {
            Assert.True(ClientHelper.ConnectToVault(new ConsoleContext(), new Uri(Server.ServiceUrl), MFAuthType.SpecificMFilesUser, user, password, "Sample Vault", out var client, out _));
            return client;
        }

        protected ObjectData Object(int type, int id) => Server.Vault.Objects.SingleOrDefault(o => o.Type == type && o.ID == id);

        protected static object Property(VersionData version, int property_def)
        {
            var typed_value = version.Properties.Single(p => p.PropertyDef == property_def).TypedValue;
            return typed_value.Lookups != null ? string.Join(",", typed_value.Lookups.Select(l => l.Item))
                 : typed_value.Lookup != null ? typed_value.Lookup.Item : typed_value.Value;
        }

        protected static string Temp(string name, string text)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        protected static FieldSet Fields(FieldSetDefinition definition, params string[] fields)
        {
            var field_set = new FieldSet(definition);
            foreach (var field in fields.Select(f => f.Split(new[] { '=' }, 2)))
            {
                field_set.SetField(field[0], field[1]);
            }

            return field_set;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
