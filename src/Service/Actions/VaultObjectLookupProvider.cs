/*
 * Supplies lookup values for the connector. The settings declared by SettingDefinitions hold an
 * object type descriptor and a result cap, and LookupValuesAsync uses them with a client built by
 * the shared Connector to list value list items as name and ID pairs. Every failure becomes an
 * error result rather than a thrown exception, whether it comes from client creation, a bad
 * descriptor or anything else. The descriptor parser turns text such as "0 - Document" into a
 * numeric ID and a name.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using PriraTor.Connectors.MFiles.Lib;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Lookup;

namespace PriraTor.Connectors.MFiles.Service.Actions
{
    [ActionDescriptor("VaultObject", "Lookup Vault Objects", Description = "Lookup vault objects.")]
    internal class VaultObjectLookupProvider : ILookup, IActionProvider
    {
        // actions
        private const string OBJECT_TYPE = "ObjectType";
        private const string MAX_RESULTS = "MaxResults";

        /// <summary>
        /// The connector that validates the connection settings and creates clients; it is set once
        /// by the constructor.
        /// </summary>
        private readonly Connector _connector;

        public VaultObjectLookupProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// Both settings are free text. The object type default "0 - Document" is in the form that
        /// TrySplitObjectDescriptor expects, so a value without the " - " separator makes every
        /// lookup fail.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings search_settings)
        {
            search_settings.AddTextSetting(OBJECT_TYPE,
                                           "Object Type",
                                           "The vault object type to lookup",
                                           TextBoxValidations.None,
                                           "0 - Document");

            search_settings.AddTextSetting(MAX_RESULTS,
                                           "Max Results",
                                           "Specify the maximum number of results that lookup can return",
                                           TextBoxValidations.Number,
                                           "200");

            return true;
        }

        public async Task<LookupValuesResult> LookupValuesAsync(IContext context,
                                                                ISettings connection_settings,
                                                                ClientAuthorisation client_authorisation,
                                                                ISettings lookup_settings,
                                                                CancellationToken cancellation_token)
        {
            try
            {
                // A new client is created for every lookup call, and on a non-OK status the
                // connector's status and message are passed back unchanged.
                var status = _connector.CreateClient(context, connection_settings, out var client, out var error_message);
                if (status != StatusCodes.AOK)
                {
                    return new LookupValuesResult(status, error_message);
                }

                // ValueAsInt32 is given 200 as its default argument, which matches the setting's
                // declared default.
                var max_results = lookup_settings[MAX_RESULTS].ValueAsInt32(200);

                var object_type_value = lookup_settings[OBJECT_TYPE].Value;

                // value is in format "ObjectTypeId - ObjectTypeName"
                if (!TrySplitObjectDescriptor(object_type_value, out var object_type_id, out var object_type_name))
                {
                    return new LookupValuesResult(StatusCodes.AError, $"A valid object type is required: Value='{object_type_value}'");
                }

                // return all vault object names
                var lookup_values = from item in client.GetValueListItems(object_type_id, max_results)
                                    select new LookupValue() { Name = item.Name, Value = item.ID.ToString() };

                return new LookupValuesResult(StatusCodes.AOK, lookup_values);
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Information, ex, false);
                return new LookupValuesResult(StatusCodes.AError, $"LookupValuesAsync Ex: {ex.Message}");
            }
        }

        private static bool TrySplitObjectDescriptor(string object_descriptor,
                                                     out int object_id,
                                                     out string object_name)
        {
            // Splitting on " - " with a count of 2 keeps any later separators in the name, so "5 -
            // A - B" gives ID 5 and name "A - B". Input such as "7", null or "X - Doc" fails and
            // leaves ID 0 and an empty name.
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
