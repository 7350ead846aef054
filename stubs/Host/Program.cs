// Stand-in for the connector host: runs one action of the client or service connector and prints
// what came back. See README.md for each job's command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Search;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using ClientSide = PriraTor.Connectors.Sdk.Client;

namespace Host
{
    public static class Program
    {
        private const string USAGE = @"Usage: Host.exe (service|client) COMMAND [options]
  service: check | lookup | search [--filter Operator=TEXT] | upload-fields | upload --document PATH
  client:  connect | import --target DIR | kfi-browse | kfi-values | kfi-dialog | upload-fields
           | upload-browse FIELD | upload --document PATH
  options: --settings FILE (default settings.txt beside the host), --set KEY=VALUE,
           --field NAME=VALUE (upload fields), --sub ""NAME=VALUE;NAME=VALUE"" (a Sub Object),
           --search TEXT --pick N (answer the search dialog), --choose ITEM (answer the list dialog)";

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine(USAGE);
                return 2;
            }

            var options = new Options(args.Skip(2));
            var host = new ConnectorHost($"PriraTor.Connectors.MFiles.{(args[0] == "client" ? "Client" : "Service")}.dll");
            var values = File.ReadAllLines(options.One("--settings") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.txt"))
                             .Where(line => line.Contains("=") && !line.StartsWith("#"))
                             .Concat(options.All("--set"))
                             .Select(line => line.Split(new[] { '=' }, 2))
                             .GroupBy(pair => pair[0].Trim()).ToDictionary(g => g.Key, g => g.Last()[1].Trim());
            ConnectorHost.Apply(host.ConnectionSettings, values);

            var ok = args[0] == "client" ? RunClient(host, args[1], options, values) : RunService(host, args[1], options, values);
            host.Unload();
            return ok ? 0 : 1;
        }

        private static bool RunService(ConnectorHost host, string command, Options options, Dictionary<string, string> values)
        {
            var connector = (PriraTor.Connectors.Sdk.Service.IConnector)host.Connector;
            var auth = new ClientAuthorisation();
            var none = CancellationToken.None;
            Settings settings;
            ActionResult result;
            switch (command)
            {
                case "check":
                    result = connector.CheckUserAuth(host.Context, host.ConnectionSettings, auth);
                    break;
                case "lookup":
                    var lookup = host.Action<ILookup>(out settings);
                    ConnectorHost.Apply(settings, values);
                    var lookup_result = lookup.LookupValuesAsync(host.Context, host.ConnectionSettings, auth, settings, none).Result;
                    foreach (var value in lookup_result.Values)
                    {
                        Console.WriteLine($"Value: {value.Value} - {value.Name}");
                    }

                    result = lookup_result;
                    break;
                case "search":
                    var search = host.Action<ISearch>(out settings);
                    ConnectorHost.Apply(settings, values);
                    foreach (var type in search.GetSearchTypesAsync(host.Context, host.ConnectionSettings, auth, settings, none).Result.SearchTypes)
                    {
                        Console.WriteLine("Search type: " + type.Name);
                    }

                    var query = new SearchQuery();
                    foreach (var filter in options.All("--filter").Select(f => f.Split(new[] { '=' }, 2)))
                    {
                        query.Filters.Add(new SearchFilter { Operator = (FilterOperators)Enum.Parse(typeof(FilterOperators), filter[0], true), Value = filter[1] });
                    }

                    var nodes = search.SearchNodesAsync(host.Context, host.ConnectionSettings, auth, settings, query, null, none).Result;
                    foreach (var node in nodes.Nodes)
                    {
                        Console.WriteLine($"Node: {node.Id} - {node.Name}");
                    }

                    result = nodes;
                    break;
                case "upload-fields":
                case "upload":
                    var upload = host.Action<IUpload>(out settings);
                    var definition = new FieldSetDefinition("Upload");
                    result = upload.GetBuiltinUploadFieldsAsync(host.Context, host.ConnectionSettings, auth, settings, definition, none).Result;
                    var field_set = Fill(definition, options);
                    if (command == "upload-fields")
                    {
                        result = upload.GetCustomUploadFieldsAsync(host.Context, host.ConnectionSettings, auth, settings, field_set, definition.CustomFields, none).Result;
                        Print(definition);
                        break;
                    }

                    var references = new DocumentReferenceCollection();
                    result = upload.UploadDocumentAsync(host.Context, host.ConnectionSettings, auth, settings, field_set, options.One("--document"), null, references, none).Result;
                    Print(references);
                    break;
                default:
                    Console.WriteLine(USAGE);
                    return false;
            }

            Console.WriteLine($"Result: {result.Status}{(result.Message == null ? "" : " - " + result.Message)}");
            return result.Status == PriraTor.Connectors.Sdk.Service.StatusCodes.Successful;
        }

        private static bool RunClient(ConnectorHost host, string command, Options options, Dictionary<string, string> values)
        {
            var context = host.Context;
            var connection = host.ConnectionSettings;
            var display_values = new List<string>();
            var hidden_values = new List<string>();
            Settings settings;
            ClientSide.ActionResult result;

            // Answers the connector's dialogs when the command line says how; otherwise they wait for a person.
            Func<Func<ClientSide.ActionResult>, ClientSide.ActionResult> answering = action =>
                options.One("--choose") != null ? DialogDriver.Answering(form => DialogDriver.Choose(form, options.One("--choose")), action)
                : options.One("--search") != null || options.One("--pick") != null
                    ? DialogDriver.Answering(form => DialogDriver.SearchAndPick(form, options.One("--search"), int.Parse(options.One("--pick") ?? "0")), action)
                    : action();

            switch (command)
            {
                case "connect":
                    var created = (bool)host.Connector.GetType().GetMethod("CreateClient").Invoke(host.Connector, new object[] { context, connection, null });
                    result = created ? ClientSide.ActionResult.Success : ClientSide.ActionResult.Failure;
                    break;
                case "import":
                    var import = host.Action<IJobImportDocument>(out settings);
                    ConnectorHost.Apply(settings, values);
                    var import_references = new DocumentReferenceCollection();
                    string document_path = null;
                    result = answering(() => import.ImportDocument(context, connection, settings, new string[0], new string[0],
                                                                   options.One("--target") ?? ".", out document_path, import_references));
                    Console.WriteLine("Document: " + document_path);
                    Print(import_references);
                    break;
                case "kfi-browse":
                    var browse = host.Action<IKfiBrowse>(out settings);
                    ConnectorHost.Apply(settings, values);
                    answering(() => settings.Browse("ObjectType", context, connection) ? ClientSide.ActionResult.Success : ClientSide.ActionResult.Canceled);
                    Console.WriteLine("Selected Object: " + settings["ObjectType"].Value);
                    result = ClientSide.ActionResult.Success;
                    break;
                case "kfi-values":
                case "kfi-dialog":
                    var kfi = host.Action<IKfiBrowse>(out settings);
                    ConnectorHost.Apply(settings, values);
                    kfi.GetKfiFieldType(context, connection, settings, out var field_type);
                    kfi.FieldReturnsHiddenData(context, connection, settings, out var hidden);
                    Console.WriteLine($"Field type: {field_type}, returns hidden data: {hidden}");
                    result = command == "kfi-values"
                        ? kfi.GetFieldValues(context, connection, settings, display_values, hidden_values)
                        : answering(() => kfi.ShowBrowseDialog(context, connection, settings, display_values, hidden_values));
                    for (var i = 0; i < display_values.Count; i++)
                    {
                        Console.WriteLine($"Value: {display_values[i]} (hidden: {hidden_values[i]})");
                    }

                    Console.WriteLine("Search Form Position: " + settings["SearchFormPosition"].Value);
                    break;
                case "upload-fields":
                case "upload-browse":
                case "upload":
                    var upload = host.Action<IUploadDocument>(out settings);
                    var definition = new FieldSetDefinition("Upload");
                    upload.GetBuiltinUploadFields(context, connection, settings, definition);
                    var field_set = Fill(definition, options);
                    if (command == "upload-fields")
                    {
                        result = upload.GetCustomUploadFields(context, connection, settings, field_set, definition.CustomFields);
                        Print(definition);
                    }
                    else if (command == "upload-browse")
                    {
                        var field_name = options.Positional.FirstOrDefault() ?? "Object Type";
                        var field_value = field_set.Fields[field_name].Value;
                        result = answering(() => upload.BrowseStaticFieldValue(context, connection, settings, field_set, field_name, ref field_value));
                        Console.WriteLine($"{field_name}: {field_value}");
                    }
                    else
                    {
                        var references = new DocumentReferenceCollection();
                        result = upload.UploadDocument(context, connection, settings, field_set, options.One("--document"), null, references, null);
                        Print(references);
                    }

                    break;
                default:
                    Console.WriteLine(USAGE);
                    return false;
            }

            Console.WriteLine("Result: " + result);
            return result == ClientSide.ActionResult.Success;
        }

        /// <summary>The field set the host fills from the definition, the --field values and a Sub Object per --sub.</summary>
        private static FieldSet Fill(FieldSetDefinition definition, Options options)
        {
            var field_set = new FieldSet(definition);
            foreach (var field in options.All("--field").Select(f => f.Split(new[] { '=' }, 2)))
            {
                field_set.SetField(field[0], field[1]);
            }

            var sub_objects = options.All("--sub").ToList();
            foreach (var sub_object in sub_objects.Select((text, index) => new { text, index }))
            {
                var sub_field_set = ((FieldSet)field_set.FieldSets["Sub Objects"]).AddFromTemplate("Sub Object", "Sub Object " + (sub_object.index + 1));
                foreach (var field in sub_object.text.Split(';').Select(f => f.Split(new[] { '=' }, 2)))
                {
                    sub_field_set.SetField(field[0].Trim(), field[1].Trim());
                }
            }

            return field_set;
        }

        private static void Print(FieldSetDefinition definition)
        {
            foreach (var field in definition.BuiltinFields.Select(f => new { f, kind = "Builtin" }).Concat(definition.CustomFields.Select(f => new { f, kind = "Custom" })))
            {
                Console.WriteLine($"{field.kind} field: {field.f.Name} [{field.f.FieldType}] {field.f.Required} default='{field.f.DefaultValue}'");
            }

            foreach (var field_set in definition.FieldSets)
            {
                Console.WriteLine($"Field set: {field_set.Name}");
            }
        }

        private static void Print(IEnumerable<DocumentReference> references)
        {
            foreach (var reference in references)
            {
                Console.WriteLine($"Reference: {reference.Name} = {reference.Value} ({reference.Type})");
            }
        }

        private class Options
        {
            private readonly List<KeyValuePair<string, string>> _named = new List<KeyValuePair<string, string>>();

            public Options(IEnumerable<string> args)
            {
                var list = args.ToList();
                for (var i = 0; i < list.Count; i++)
                {
                    if (list[i].StartsWith("--") && i + 1 < list.Count)
                    {
                        _named.Add(new KeyValuePair<string, string>(list[i], list[++i]));
                    }
                    else
                    {
                        Positional.Add(list[i]);
                    }
                }
            }

            public List<string> Positional { get; } = new List<string>();

            public IEnumerable<string> All(string name) => _named.Where(n => n.Key == name).Select(n => n.Value);

            public string One(string name) => All(name).LastOrDefault();
        }
    }
}
