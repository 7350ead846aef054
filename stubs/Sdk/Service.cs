// Stand-in for the host's connector SDK: the server (service) side.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.Sdk.Service
{
    /// <summary>One value per meaning: AOK is Successful, AError is InternalError.</summary>
    public enum StatusCodes { Successful, AOK = Successful, InternalError, AError = InternalError }

    public interface IContext : IContextBase
    {
    }

    public interface IConnector
    {
        string Id { get; }

        string DisplayName { get; }

        string Description { get; }

        bool Load(IContext context);

        bool Unload(IContext context);

        bool SettingDefinitions(IContext context, ISettings connection_settings);

        void RegisterActions(IContext context, IConnectorActions actions);

        bool Heartbeat(IContext context);

        bool InteractiveAuthorisationParameters(IContext context, ISettings connection_settings, InteractiveAuthorisationParameters authorisation_parameters);

        ActionResult CheckUserAuth(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation);
    }
}

namespace PriraTor.Connectors.Sdk.Service.Authorisation
{
    public enum InteractiveAuthorisationTypes { None }

    /// <summary>What the host knows of the signed-in caller; the connectors here read nothing from it.</summary>
    public class ClientAuthorisation
    {
    }

    public class InteractiveAuthorisationParameters
    {
        public InteractiveAuthorisationTypes Type { get; set; }
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions
{
    using PriraTor.Connectors.Sdk.Service.Actions.Lookup;
    using PriraTor.Connectors.Sdk.Service.Actions.Search;

    public class ActionResult
    {
        public ActionResult(StatusCodes status, string message = null)
        {
            Status = status;
            Message = message;
        }

        public StatusCodes Status { get; }

        public string Message { get; }
    }

    public interface ILookup
    {
        bool SettingDefinitions(IContext context, ISettings lookup_settings);

        Task<LookupValuesResult> LookupValuesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
                                                   ISettings lookup_settings, CancellationToken cancellation_token);
    }

    public interface ISearch
    {
        bool SettingDefinitions(IContext context, ISettings search_settings);

        Task<GetSearchTypesResult> GetSearchTypesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
                                                       ISettings search_settings, CancellationToken cancellation_token);

        Task<SearchNodesResult> SearchNodesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
                                                 ISettings search_settings, SearchQuery search_query, string parent_id, CancellationToken cancellation_token);
    }

    public interface IUpload
    {
        bool SettingDefinitions(IContext context, ISettings upload_settings);

        Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
                                                       ISettings upload_settings, IFieldSetDefinition upload_field_set, CancellationToken cancellation_token);

        Task<ActionResult> GetCustomUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
                                                      ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields, CancellationToken cancellation_token);

        Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
                                               ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path,
                                               IDocumentReferenceCollection document_references, CancellationToken cancellation_token);
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Lookup
{
    public class LookupValue
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    public class LookupValuesResult : ActionResult
    {
        public LookupValuesResult(StatusCodes status, string message) : base(status, message)
        {
        }

        public LookupValuesResult(StatusCodes status, IEnumerable<LookupValue> values) : base(status)
        {
            Values = values;
        }

        public IEnumerable<LookupValue> Values { get; } = Enumerable.Empty<LookupValue>();
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Search
{
    public enum FilterOperators { Equals, Contains, StartsWith, EndsWith }

    public class SearchFilter
    {
        public FilterOperators Operator { get; set; }

        public string Value { get; set; }
    }

    public class SearchQuery
    {
        public List<SearchFilter> Filters { get; } = new List<SearchFilter>();
    }

    public class SearchType
    {
        public string Name { get; set; }
    }

    public class SearchNode
    {
        public string Name { get; set; }

        public string Id { get; set; }
    }

    public class GetSearchTypesResult : ActionResult
    {
        public GetSearchTypesResult(StatusCodes status, IEnumerable<SearchType> search_types) : base(status)
        {
            SearchTypes = search_types;
        }

        public IEnumerable<SearchType> SearchTypes { get; }
    }

    public class SearchNodesResult : ActionResult
    {
        public SearchNodesResult(StatusCodes status, string message) : base(status, message)
        {
        }

        public SearchNodesResult(StatusCodes status, IEnumerable<SearchNode> nodes) : base(status)
        {
            Nodes = nodes;
        }

        public IEnumerable<SearchNode> Nodes { get; } = Enumerable.Empty<SearchNode>();
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Upload
{
    public enum ValueRequiredTypes { Optional, Required, HasValue }
}
