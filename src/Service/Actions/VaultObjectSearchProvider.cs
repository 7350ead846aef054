/*
 * Serves searches for vault objects. It declares the same object type and result cap settings as
 * the lookup provider and reports a single search type. SearchNodesAsync builds a client through
 * the shared Connector, reads the settings and returns matching value list items as search nodes.
 * Only the first filter of the query is used, and its operator is mapped onto a name condition for
 * the client call; with no usable filter, every item up to the cap is returned. Failures come back
 * as error results, not as exceptions.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using PriraTor.Connectors.MFiles.Lib;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Search;

namespace PriraTor.Connectors.MFiles.Service.Actions
{
    [ActionDescriptor("VaultObject", "Search for Vault Objects", Description = "Search for vault objects.")]
    internal class VaultObjectSearchProvider : ISearch, IActionProvider
    {
        // actions
        private readonly string[] SEARCH_TYPES = { "Vault Object" };

        private const string OBJECT_TYPE = "ObjectType";
        private const string MAX_RESULTS = "MaxResults";

        // vault object type
        private const string VAULT_OBJECT = "Vault Object";

        private readonly Connector _connector;

        public VaultObjectSearchProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings search_settings)
        {
            search_settings.AddTextSetting(OBJECT_TYPE,
                                           "Object Type",
                                           "The vault object type to search for",
                                           TextBoxValidations.None,
                                           "0 - Document");

            search_settings.AddTextSetting(MAX_RESULTS,
                                           "Max Results",
                                           "Specify the maximum number of results that search can return",
                                           TextBoxValidations.Number,
                                           "200");

            return true;
        }

        /// <summary>
        /// Completes synchronously, and the result does not depend on the settings or authorisation
        /// passed in.
        /// </summary>
        public Task<GetSearchTypesResult> GetSearchTypesAsync(IContext context,
                                                              ISettings connection_settings,
                                                              ClientAuthorisation client_authorisation,
                                                              ISettings search_settings,
                                                              CancellationToken cancellation_token)
        {
            return Task.FromResult(new GetSearchTypesResult(StatusCodes.AOK, SEARCH_TYPES.Select(type => new SearchType { Name = type })));
        }

        public async Task<SearchNodesResult> SearchNodesAsync(
            IContext context,
            ISettings connection_settings,
            ClientAuthorisation client_authorisation,
            ISettings search_settings,
            SearchQuery search_query,
            string parent_id,
            CancellationToken cancellation_token)
        {
            try
            {
                // A client is created per search, and a non-OK status from the connector is passed
                // back with its message.
                var status = _connector.CreateClient(context, connection_settings, out var client, out var error_message);
                if (status != StatusCodes.AOK)
                {
                    return new SearchNodesResult(status, error_message);
                }

                var max_results = search_settings[MAX_RESULTS].ValueAsInt32(200);

                // The type arrives as "ID - Name" text, so "0 - Document" yields ID 0. A value
                // with no numeric ID before " - " ends the search with an error that quotes the
                // value.
                var object_type_value = search_settings[OBJECT_TYPE].Value;

                // value is in format "ObjectTypeId - ObjectTypeName"
                if (!TrySplitObjectDescriptor(object_type_value, out var object_type_id, out var object_type_name))
                {
                    return new SearchNodesResult(StatusCodes.AError, $"A valid object type is required: Value='{object_type_value}'");
                }

                // return all matching nodes
                var filter = search_query.Filters.FirstOrDefault();

                // Only the first query filter counts and any further filters are ignored. A
                // missing filter or an empty filter value falls through to the unfiltered call
                // below.
                IEnumerable<ValueListItem> value_list_items = null;

                if ((filter != null) && !string.IsNullOrEmpty(filter.Value))
                {
                    NameFilterCondition search_request = null;

                    // Each of the four supported operators maps one to one onto a name condition
                    // that carries the filter text. Any other operator leaves search_request null,
                    // and that null is what gets passed to the client call.
                    switch (filter.Operator)
                    {
                        case FilterOperators.Equals:
                            search_request = new NameFilterCondition(SearchOperator.Equals, filter.Value);
                            break;

                        case FilterOperators.Contains:
                            search_request = new NameFilterCondition(SearchOperator.Contains, filter.Value);
                            break;

                        case FilterOperators.StartsWith:
                            search_request = new NameFilterCondition(SearchOperator.StartsWith, filter.Value);
                            break;

                        case FilterOperators.EndsWith:
                            search_request = new NameFilterCondition(SearchOperator.EndsWith, filter.Value);
                            break;

                    }

                    value_list_items = client.GetValueListItems(object_type_id, search_request, max_results);
                }
                else
                {
                    // The unfiltered call also takes max_results, so results are capped in both
                    // branches.
                    value_list_items = client.GetValueListItems(object_type_id, max_results);
                }

                // Each item becomes a node with its name and with its ID as a string. The select
                // runs lazily when the caller enumerates the result.
                var search_nodes = from item in value_list_items
                                   select new SearchNode() { Name = item.Name, Id = item.ID.ToString() };

                return new SearchNodesResult(StatusCodes.AOK, search_nodes);
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Information, ex, false);
                return new SearchNodesResult(StatusCodes.AError, $"SearchNodesAsync Ex: {ex.Message}");
            }
        }

        private static bool TrySplitObjectDescriptor(string object_descriptor,
                                                     out int object_id,
                                                     out string object_name)
        {
            // "12 - Customer" splits into "12" and "Customer" and returns true with ID 12. The
            // count of 2 keeps any further " - " inside the name. Null input, a missing separator
            // or a non-numeric ID returns false with ID 0 and an empty name.
            var descriptor_values = object_descriptor?.Split(new[] { " - " }, 2, StringSplitOptions.None);
            if (descriptor_values != null && descriptor_values.Length == 2)
            {
                object_name = descriptor_values[1];

                if (int.TryParse(descriptor_values[0], out object_id))
                {
                    return true;
                }
            }

            object_id = 0;
            object_name = "";
            return false;
        }

        /// <summary>
        /// This wrapper keeps only the parsed ID and discards the name.
        /// </summary>
        private static bool TryGetObjectIdFromDescriptor(string object_descriptor,
                                                         out int object_id)
        {
            return TrySplitObjectDescriptor(object_descriptor,
                                            out object_id,
                                            out var _);
        }
    }
}
