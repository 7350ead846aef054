// Stand-in for the connector host: loads a connector as the host would, builds its settings from
// SettingDefinitions and registers its actions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PriraTor.Connectors.Sdk.Core;
using ClientSide = PriraTor.Connectors.Sdk.Client;
using ServiceSide = PriraTor.Connectors.Sdk.Service;

namespace Host
{
    public class ConnectorHost
    {
        /// <summary>
        /// Loads the DLL (a path, or a file name beside the host), creates the class that implements
        /// an SDK IConnector, loads it, asks for its connection settings and registers its actions.
        /// </summary>
        public ConnectorHost(string connector_dll)
        {
            var path = File.Exists(connector_dll) ? connector_dll : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, connector_dll);
            var type = Assembly.LoadFrom(path).GetTypes().First(t => !t.IsAbstract &&
                (typeof(ClientSide.IConnector).IsAssignableFrom(t) || typeof(ServiceSide.IConnector).IsAssignableFrom(t)));
            Connector = Activator.CreateInstance(type, true);

            if (Connector is ServiceSide.IConnector service)
            {
                service.Load(Context);
                service.SettingDefinitions(Context, ConnectionSettings);
                service.RegisterActions(Context, Actions);
            }
            else
            {
                var client = (ClientSide.IConnector)Connector;
                client.SettingDefinitions(Context, ConnectionSettings);
                client.RegisterActions(Context, Actions);
            }
        }

        public ConsoleContext Context { get; } = new ConsoleContext();

        public object Connector { get; }

        public Settings ConnectionSettings { get; } = new Settings();

        public ConnectorActions Actions { get; } = new ConnectorActions();

        /// <summary>Creates the action registered under TAction, with its settings.</summary>
        public TAction Action<TAction>(out Settings action_settings)
        {
            var action = Actions.Create<TAction>();
            action_settings = new Settings();
            typeof(TAction).GetMethod("SettingDefinitions").Invoke(action, new object[] { Context, action_settings });
            return action;
        }

        /// <summary>Sets the settings that have these ids; the rest are not theirs.</summary>
        public static void Apply(Settings settings, IDictionary<string, string> values)
        {
            foreach (var value in values.Where(v => settings.Contains(v.Key)))
            {
                settings[value.Key].Value = value.Value;
            }
        }

        public void Unload()
        {
            (Connector as ServiceSide.IConnector)?.Unload(Context);
        }
    }
}
