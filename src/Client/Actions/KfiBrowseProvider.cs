/*
 * Implements a capture-field action that lists and picks objects from a vault through a connector
 * client. SettingDefinitions registers four field settings and hooks OnSettingBrowsing, which lets
 * the user choose an object type as an "ID - NamePlural" descriptor. GetFieldValues fills parallel
 * name/ID lists for a drop-down, while ShowBrowseDialog opens a search form for a single pick.
 * Both parse the stored descriptor back into an ID and open a fresh client on each call.
 * DisplayAsList decides whether the field is validated or key-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PriraTor.Connectors.MFiles.Client.Forms;
using PriraTor.Connectors.MFiles.Lib;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;

namespace PriraTor.Connectors.MFiles.Client.Actions
{
    [ActionDescriptor("", "")]
    class KfiBrowseProvider : IKfiBrowse, IActionProvider
    {
        private readonly Connector _connector;

        public KfiBrowseProvider(Connector connector)
        {
            _connector = connector;
        }

        private const string BROWSE_MODE = "BrowseMode";
        private const string OBJECT_TYPE = "ObjectType";
        private const string DISPLAY_AS_LIST = "DisplayAsList";
        private const string SEARCH_FORM_POSITION = "SearchFormPosition";
        /// <summary>
        /// The only allowed browse mode; referencing the constant declared below is fine because
        /// constants are resolved at compile time.
        /// </summary>
        private readonly string[] BROWSE_MODES = { VAULT_OBJECTS_BROWSE_MODE };
        private const string VAULT_OBJECTS_BROWSE_MODE = "Vault Objects";

        public bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
        {
            kfi_field_settings.AddListSetting(BROWSE_MODE, "Browse for", "Choose the object to browse",
                ConnectorEditModes.ReadOnly, VAULT_OBJECTS_BROWSE_MODE, BROWSE_MODES);

            // The default value follows the "ID - Name" descriptor format that
            // TrySplitObjectDescriptor parses, so "0 - Documents" yields ID 0 and name
            // "Documents".
            kfi_field_settings.AddBrowseSetting(OBJECT_TYPE, "Selected Object", "Select the vault object from the list",
                 ConnectorBrowseButtons.Ellipsis, ConnectorEditModes.Editable, "0 - Documents");

            kfi_field_settings.AddCheckBoxSetting(DISPLAY_AS_LIST, "Display As List", "Display search results in a drop down list, " +
                "otherwise display in search form (default)");

            // SearchFormPosition : hidden field to save the search form X,Y position
            kfi_field_settings.AddTextSetting(SEARCH_FORM_POSITION, "Search Form Position", "");
            // Hidden from the user; ShowBrowseDialog passes this setting to the search form as its
            // position store.
            kfi_field_settings[SEARCH_FORM_POSITION].Visible = false;

            // Routes the ellipsis button of the browse setting to OnSettingBrowsing.
            kfi_field_settings.SettingBrowsing += OnSettingBrowsing;

            return true;
        }

        /// <summary>
        /// Acts only on the ObjectType setting; browsing any other setting leaves the event
        /// arguments unchanged.
        /// </summary>
        private void OnSettingBrowsing(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                if (e.CurrentSetting.Id == OBJECT_TYPE)
                {
                    // Object types can only be listed in the supported browse mode, so any other
                    // mode cancels the browse.
                    if (e.ActionSettings[BROWSE_MODE].Value != VAULT_OBJECTS_BROWSE_MODE)
                    {
                        e.Cancel = true;
                        return;
                    }

                    if (!_connector.CreateClient(e.Context, e.ConnectionSettings, out var client))
                    {
                        e.Cancel = true;
                        return;
                    }

                    var selected_value = e.CurrentSetting.Value;

                    // Builds descriptors in the same format that is parsed later, e.g. ID 3 with
                    // plural name "Customers" becomes "3 - Customers".
                    var items = client.GetObjectTypes().Select(list_item => $"{list_item.ID} - {list_item.NamePlural}");

                    // The current value is passed in as the preselection, and the chosen value is
                    // written back into the same variable.
                    var result = e.Context.FormTools.ShowChooseFromListForm(VAULT_OBJECTS_BROWSE_MODE, "Select an Object", items,
                        selected_value, out selected_value, owner_window: e.Context.OwnerWindow);

                    // NewValue is set only on success, so a cancelled form keeps the previous
                    // setting value.
                    if (result == ActionResult.Success)
                    {
                        e.NewValue = selected_value;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, reported to the user and cancels the browse, so no
                // partial value is stored.
                e.Context.LogException(LogLevel.Error, ex);
                e.Context.LogUserErrorMessage($"Browse setting failed. Error={ex.Message}");
                e.Cancel = true;
            }
        }

        public ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type)
        {
            // If the Display As List option is enabled then the field type is validated. Otherwise key only capture.
            if (kfi_field_settings[DISPLAY_AS_LIST].Checked)
            {
                // Validated list.
                field_type = KfiFieldTypes.Validated;
            }
            else
            {
                // Key only capture.
                field_type = KfiFieldTypes.KeyOnly;
            }

            return ActionResult.Success;
        }

        public ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data)
        {
            // Hidden data is the object ID list built by GetFieldValues and ShowBrowseDialog,
            // which only the vault-object mode produces.
            if (kfi_field_settings[BROWSE_MODE].Value == VAULT_OBJECTS_BROWSE_MODE)
            {
                returns_hidden_data = true;
            }
            else
            {
                returns_hidden_data = false;
            }

            return ActionResult.Success;
        }

        public ActionResult GetFieldValues(IContext context, ISettings connection_settings, ISettings kfi_field_settings,
            List<string> display_values, List<string> hidden_values)
        {
            try
            {
                // Fails before any settings are read if no client can be created.
                if (!_connector.CreateClient(context, connection_settings, out var client))
                    return ActionResult.Failure;

                if (kfi_field_settings[BROWSE_MODE].Value == VAULT_OBJECTS_BROWSE_MODE)
                {
                    // A descriptor without the " - " separator or with a non-numeric ID, such as
                    // "Documents" or "abc - Documents", fails here.
                    if(!TryGetObjectIdFromDescriptor(kfi_field_settings[OBJECT_TYPE].Value, out var object_id))
                    {
                        context.LogDebugMessage(LogLevel.Warning, "A valid object type is required");
                        context.LogUserErrorMessage("A valid object type is required");
                        return ActionResult.Failure;
                    }

                    context.LogDebugMessage(LogLevel.Information, $"Getting object value list: Id={object_id}");

                    var object_values = client.GetValueListItems(object_id, 1000);

                    // The lists are cleared only after the fetch returns, so an exception thrown
                    // by the fetch leaves the caller's lists untouched.
                    display_values.Clear();
                    hidden_values.Clear();

                    // The two lists stay parallel: the name at index i belongs to the ID at index
                    // i.
                    foreach (var item in object_values)
                    {
                        display_values.Add(item.Name);
                        hidden_values.Add(item.ID.ToString());
                    }

                    return ActionResult.Success;
                }
                else
                {
                    context.LogDebugMessage(LogLevel.Warning, 
                        $"Browse mode '{kfi_field_settings[BROWSE_MODE].Value}' is not supported");
                    context.LogUserErrorMessage($"Browse mode '{kfi_field_settings[BROWSE_MODE].Value}' is not supported.");
                    return ActionResult.Failure;
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage($"Get field values failed. Error={ex.Message}");
                return ActionResult.Failure;
            }
        }

        public ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings,
            List<string> display_values, List<string> hidden_values)
        {
            try
            {
                if (!_connector.CreateClient(context, connection_settings, out var client))
                    return ActionResult.Failure;

                if (kfi_field_settings[BROWSE_MODE].Value == VAULT_OBJECTS_BROWSE_MODE)
                {
                    // The name part is needed as well, because it goes into the form title.
                    if (!TrySplitObjectDescriptor(kfi_field_settings[OBJECT_TYPE].Value, out int object_id, out string object_name))
                    {
                        context.LogDebugMessage(LogLevel.Warning, "A valid object type is required");
                        context.LogUserErrorMessage("A valid object type is required");
                        return ActionResult.Failure;
                    }

                    context.LogDebugMessage(LogLevel.Information, $"Getting object value list: Id={object_id}");

                    using (var search_form = new Search_Form())
                    {
                        // The items are materialised into a list before the dialog binds to them.
                        var lookable_objects = client.GetValueListItems(object_id, 1000).ToList();

                        var columns = new List<Search_Form.ColumnBinding> {
                             new Search_Form.ColumnBinding("Name", "Name"),
                             new Search_Form.ColumnBinding("ID", "ID")
                        };

                        // Only OK counts as a selection; any other dialog result returns Canceled
                        // and leaves both lists unchanged.
                        if (search_form.ShowDialog(context, kfi_field_settings[SEARCH_FORM_POSITION], $"Search for {object_name}",
                            columns, lookable_objects, context.OwnerWindow, out var selected_lookup) == DialogResult.OK)
                        {
                            // The lists are replaced with a single entry, the picked object's name
                            // and its ID.
                            display_values.Clear();
                            display_values.Add(selected_lookup.Name);

                            hidden_values.Clear();
                            hidden_values.Add(selected_lookup.ID.ToString());

                            return ActionResult.Success;
                        }
                        else
                        {
                            return ActionResult.Canceled;
                        }
                    }
                }
                else
                {
                    context.LogDebugMessage(LogLevel.Warning, 
                        $"Browse mode '{kfi_field_settings[BROWSE_MODE].Value}' is not supported");
                    context.LogUserErrorMessage($"Browse mode '{kfi_field_settings[BROWSE_MODE].Value}' is not supported.");
                    return ActionResult.Failure;
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage($"Show browse dialog failed. Error={ex.Message}");
                return ActionResult.Failure;
            }
        }

        private static bool TrySplitObjectDescriptor(string object_descriptor, out int object_id, out string object_name)
        {
            // Splitting into at most two parts keeps any further " - " in the name, so "12 -
            // Customer - Archive" gives ID "12" and name "Customer - Archive". A null descriptor
            // gives null.
            var info = object_descriptor?.Split(new[] {" - "}, 2, StringSplitOptions.None);

            if(info != null && info.Length == 2)
            {
                // The name is set before the ID is parsed, but it is reset below if parsing fails.
                object_name = info[1];

                if(Int32.TryParse(info[0], out object_id))
                {
                    return true;
                }
            }

            // Every failure path ends here with ID 0 and an empty name.
            object_id = 0;
            object_name = "";
            return false;
        }

        private static bool TryGetObjectIdFromDescriptor(string object_descriptor, out int object_id)
        {
            // Reuses the full parser and discards the name.
            return TrySplitObjectDescriptor(object_descriptor, out object_id, out _);
        }
    }
}
