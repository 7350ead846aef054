// Stand-in for the host's connector SDK: the types both sides share (the host can't be had here).
using System;
using System.Collections.Generic;

namespace PriraTor.Connectors.Sdk.Core
{
    /// <summary>One value per meaning: Info is Information.</summary>
    public enum LogLevel { Trace, Verbose, Debug, Information, Info = Information, Warning, Error }

    public enum TextBoxValidations { None, Number }

    public enum ConnectorEditModes { Editable, ReadOnly }

    public enum ConnectorBrowseButtons { None, Ellipsis }

    public enum DocumentReferenceTypes { None, Id, EntityId, EntityDetails, Common }

    public interface IContextBase
    {
        void LogDebugMessage(LogLevel level, string message);

        void LogException(LogLevel level, Exception exception, bool with_stack_trace = false);
    }

    /// <summary>Marks a class as an action provider.</summary>
    public interface IActionProvider
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActionDescriptorAttribute : Attribute
    {
        public ActionDescriptorAttribute(string id = "", string name = "")
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public string Description { get; set; }
    }

    public interface IConnectorActions
    {
        void RegsiterType<TAction, TProvider>(Func<TProvider> factory) where TProvider : TAction;
    }

    /// <summary>Keeps each action's factory under the interface it was registered for.</summary>
    public class ConnectorActions : IConnectorActions
    {
        private readonly Dictionary<Type, Func<object>> _factories = new Dictionary<Type, Func<object>>();

        public void RegsiterType<TAction, TProvider>(Func<TProvider> factory) where TProvider : TAction
        {
            _factories[typeof(TAction)] = () => factory();
        }

        public IEnumerable<Type> Registered => _factories.Keys;

        public TAction Create<TAction>()
        {
            return _factories.TryGetValue(typeof(TAction), out var factory) ? (TAction)factory() : default(TAction);
        }
    }

    public class DocumentReference
    {
        public string Name, DisplayName, Value, DisplayValue, SearchValue;
        public DocumentReferenceTypes Type;
    }

    public interface IDocumentReferenceCollection : IEnumerable<DocumentReference>
    {
        void Add(string name, string display_name, string value, string display_value, string search_value,
                 DocumentReferenceTypes type = DocumentReferenceTypes.None);
    }

    public class DocumentReferenceCollection : List<DocumentReference>, IDocumentReferenceCollection
    {
        public void Add(string name, string display_name, string value, string display_value, string search_value,
                        DocumentReferenceTypes type = DocumentReferenceTypes.None)
        {
            Add(new DocumentReference { Name = name, DisplayName = display_name, Value = value, DisplayValue = display_value, SearchValue = search_value, Type = type });
        }
    }

    /// <summary>
    /// The host's context for both sides: writes what the connector logs to the console and keeps
    /// it in Messages. It has no owner window.
    /// </summary>
    public class ConsoleContext : Client.IContext, Service.IContext
    {
        public List<string> Messages { get; } = new List<string>();

        public System.Windows.Forms.IWin32Window OwnerWindow => null;

        public Client.FormTools FormTools { get; } = new Client.FormTools();

        public void LogDebugMessage(LogLevel level, string message)
        {
            Write($"[{level}] {message}");
        }

        public void LogException(LogLevel level, Exception exception, bool with_stack_trace = false)
        {
            Write($"[{level}] {exception.GetType().Name}: {exception.Message}" + (with_stack_trace ? Environment.NewLine + exception.StackTrace : ""));
        }

        public void LogUserErrorMessage(string message)
        {
            Write("[User error] " + message);
        }

        private void Write(string line)
        {
            Messages.Add(line);
            Console.WriteLine(line);
        }
    }
}
