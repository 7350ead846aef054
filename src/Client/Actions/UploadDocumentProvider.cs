/*
 * Lets the host upload files as objects into a vault, using a ClientWrapper that the Connector
 * creates anew on each call. The host first gets the built-in field layout. It may then call the
 * browse method to fill Object Type and Class from lists of "ID - Name" entries, and asks for
 * custom fields derived from the chosen class's property definitions. At upload time, a non-empty
 * Parent Document sends the file as new content for an existing object; otherwise a new object is
 * created, optionally with the file attached and with sub objects linked to it. Every ID the user
 * types or picks is read back through TryGetIdFromDescriptor, so the "ID - Name" text format ties
 * browsing to uploading.
 */
using PriraTor.Connectors.MFiles.Lib;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriraTor.Connectors.MFiles.Client.Actions
{
    [ActionDescriptor("", "")]
    internal class UploadDocumentProvider : IUploadDocument
    {
        #region Private_Constants

        /// <summary>
        /// These names are both the labels of the built-in fields and the keys used to read them
        /// back through BuiltinFields, Fields and FieldSets in the upload methods, so renaming one
        /// changes both sides at once.
        /// </summary>
        private const string OBJECT_TYPE = "Object Type";
        private const string CLASS = "Class";
        private const string CREATE_DOCUMENT = "Create Document";
        private const string PARENT_DOCUMENT = "Parent Document";
        private const string SINGLE_FILE_DOCUMENT = "Single File Document";
        private const string SUB_OBJECTS = "Sub Objects";
        private const string SUB_OBJECT_TEMPLATE = "Sub Object";

        /// <summary>
        /// Field type names offered to the host; the arrays below group them into the allowed-type
        /// lists passed to AddField.
        /// </summary>
        private const string STRING_FIELD_TYPE = "String";
        private const string INTEGER_FIELD_TYPE = "Integer";
        private const string BOOLEAN_FIELD_TYPE = "Boolean";
        private const string CURRENCY_FIELD_TYPE = "Currency";
        private const string FLOAT_FIELD_TYPE = "Float";
        private const string DATE_FIELD_TYPE = "Date";
        private const string DECIMAL_FIELD_TYPE = "Decimal";
        private const string LOOKUP_FIELD_TYPE = "Lookup";
        private const string MULTI_SELECT_LOOKUP_FIELD_TYPE = "Multi Select Loookup";

        /// <summary>
        /// Defaults use the same "ID - Name" text that the browse lists produce, so
        /// TryGetIdFromDescriptor reads "0 - Document" as object type 0 and "1 - Other document" as
        /// class 1.
        /// </summary>
        private const string DEFAULT_OBJECT_TYPE = "0 - Document";
        private const string DEFAULT_OBJECT_CLASS = "1 - Other document";

        #endregion Private_Constants

        #region Private_Fields

        /// <summary>
        /// The connector is only used to build a client at the start of each public call; no client
        /// is kept between calls.
        /// </summary>
        private readonly Connector _connector;

        #endregion Private_Fields

        #region Private_Variables

        /// <summary>
        /// Single-element arrays restrict a field to one type; in GetCustomUploadFields the first
        /// element of the chosen array also becomes the field's default type.
        /// </summary>
        private readonly string[] BOOLEAN_FIELD_TYPES = new string[] { BOOLEAN_FIELD_TYPE };

        private readonly string[] DATE_FIELD_TYPES = new string[] { DATE_FIELD_TYPE };

        private readonly string[] INTEGER_FIELD_TYPES = new string[] { INTEGER_FIELD_TYPE };

        private readonly string[] FLOAT_FIELD_TYPES = new string[] { FLOAT_FIELD_TYPE };

        private readonly string[] LOOKUP_FIELD_TYPES = new string[] { LOOKUP_FIELD_TYPE };

        private readonly string[] MULTI_SELECT_LOOKUP_FIELD_TYPES = new string[] { MULTI_SELECT_LOOKUP_FIELD_TYPE };

        private readonly string[] STRING_FIELD_TYPES = new string[] { STRING_FIELD_TYPE };

        /// <summary>
        /// Object Type and Class accept either a string such as "0 - Document" or a bare integer,
        /// and both parse through TryGetIdFromDescriptor.
        /// </summary>
        private readonly string[] STRING_INTEGER_FIELD_TYPES = new string[] { STRING_FIELD_TYPE, INTEGER_FIELD_TYPE };

        /// <summary>
        /// Full list of types, used as the available types of the field sets and as the fallback
        /// for property data types with no specific mapping.
        /// </summary>
        private readonly string[] FIELD_TYPES = new string[] { STRING_FIELD_TYPE, INTEGER_FIELD_TYPE, BOOLEAN_FIELD_TYPE,
            FLOAT_FIELD_TYPE, CURRENCY_FIELD_TYPE, DATE_FIELD_TYPE, DECIMAL_FIELD_TYPE, LOOKUP_FIELD_TYPE, MULTI_SELECT_LOOKUP_FIELD_TYPE};

        #endregion Private_Variables

        #region Public_Constructors

        public UploadDocumentProvider(Connector connector)
        {
            _connector = connector;
        }

        #endregion Public_Constructors

        #region Public_Methods

        /// <summary>
        /// Adds nothing to upload_settings and always reports success.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings upload_settings)
        {
            return true;
        }

        /// <summary>
        /// Declares the fixed layout the upload methods later read: five top-level built-in fields
        /// plus a Sub Objects field set whose template carries its own Object Type and Class.
        /// </summary>
        public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
        {
            // Lets the user enter field names beyond the declared ones; those names only take
            // effect if GetPropertyValuesList finds a property definition with the same name.
            upload_field_set.AllowArbitraryFieldNameEntry = true;
            upload_field_set.AvailableFieldTypes = FIELD_TYPES;
            upload_field_set.AddField(OBJECT_TYPE, DEFAULT_OBJECT_TYPE, true, STRING_INTEGER_FIELD_TYPES, STRING_FIELD_TYPE, valueRequiredType: ValueRequiredTypes.AlwaysRequired, useValueList: true);
            upload_field_set.AddField(CLASS, DEFAULT_OBJECT_CLASS, true, STRING_INTEGER_FIELD_TYPES, STRING_FIELD_TYPE, valueRequiredType: ValueRequiredTypes.AlwaysRequired, useValueList: true);
            // Create Document and Single File Document default to "true" and are later read
            // through StringConverter.ConvertToBoolean.
            upload_field_set.AddField(CREATE_DOCUMENT, "true", true, BOOLEAN_FIELD_TYPES, BOOLEAN_FIELD_TYPE, maxLength: 255, valueRequiredType: ValueRequiredTypes.AlwaysRequired);
            // Empty by default, and UploadDocument treats empty as "create a new object"; any
            // value sends the upload down the revision path.
            upload_field_set.AddField(PARENT_DOCUMENT, "", true, STRING_FIELD_TYPES, STRING_FIELD_TYPE, maxLength: 255, valueRequiredType: ValueRequiredTypes.NotRequired);
            upload_field_set.AddField(SINGLE_FILE_DOCUMENT, "true", true, BOOLEAN_FIELD_TYPES, BOOLEAN_FIELD_TYPE, maxLength: 255, valueRequiredType: ValueRequiredTypes.AlwaysRequired);

            // Each field set the user adds under Sub Objects is built from the "Sub Object"
            // template; CreateSubObjects skips any child whose TemplateName differs.
            var sub_object_field_set = upload_field_set.AddFieldSet(SUB_OBJECTS, FIELD_TYPES).Templates.AddFieldSet(SUB_OBJECT_TEMPLATE, FIELD_TYPES, valueRequiredType: ValueRequiredTypes.NotRequired);

            // Sub object IDs default to empty, so the user must pick them; an empty value fails
            // TryGetIdFromDescriptor and aborts the sub object batch at upload.
            sub_object_field_set.AddField(OBJECT_TYPE, "", true, STRING_INTEGER_FIELD_TYPES, STRING_FIELD_TYPE, valueRequiredType: ValueRequiredTypes.AlwaysRequired, useValueList: true);
            sub_object_field_set.AddField(CLASS, "", true, STRING_INTEGER_FIELD_TYPES, STRING_FIELD_TYPE, valueRequiredType: ValueRequiredTypes.AlwaysRequired, useValueList: true);

            return ActionResult.Success;
        }

        /// <summary>
        /// Fills Object Type or Class from a pick list built from the vault; field_value goes in as
        /// the current choice and comes back through the form's out parameter.
        /// </summary>
        public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value)
        {
            try
            {
                // A fresh client is built for every browse; if that fails the method returns Error
                // without showing a form.
                if (!_connector.CreateClient(context, connection_settings, out var client))
                {
                    return ActionResult.Error;
                }

                switch (field_name)
                {
                    case OBJECT_TYPE:
                        {
                            // An empty field is preselected with the default so the list opens on
                            // a concrete entry.
                            if (string.IsNullOrEmpty(field_value))
                            {
                                field_value = DEFAULT_OBJECT_TYPE;
                            }

                            // Entries are sorted by numeric ID and formatted "ID - Name", e.g.
                            // type 0 named Document becomes "0 - Document", the format
                            // TryGetIdFromDescriptor parses later.
                            var items = client.GetObjectTypes()
                                              .OrderBy(type => type.ID)
                                              .Select(type => string.Format("{0} - {1}", type.ID, type.Name))
                                              .ToList();

                            // The form's result is returned unchanged, and field_value receives
                            // whatever the form writes to its out argument.
                            return context.FormTools.ShowChooseFromListForm("Object Types", "Select an object type", items, field_value, out field_value, "", context.OwnerWindow);

                        }
                    case CLASS:
                        {
                            if (string.IsNullOrEmpty(field_value))
                            {
                                field_value = DEFAULT_OBJECT_CLASS;
                            }

                            // Classes are listed per object type, so the Object Type built-in
                            // field must already hold a parseable ID such as "0 - Document";
                            // otherwise the user gets an error and no list.
                            if (!TryGetIdFromDescriptor(current_field_set.BuiltinFields[OBJECT_TYPE].Value, out var object_type_id))
                            {
                                context.LogDebugMessage(LogLevel.Warning, "A valid Object Type ID is required");
                                context.LogUserErrorMessage("A valid Object Type ID is required");
                                return ActionResult.Error;
                            }

                            var items = client.GetObjectClasses(object_type_id)
                                              .OrderBy(@class => @class.ID)
                                              .Select(@class => string.Format("{0} - {1}", @class.ID, @class.Name))
                                              .ToList();

                            return context.FormTools.ShowChooseFromListForm("Vault Classes", "Select a class", items, field_value, out field_value, "", context.OwnerWindow);
                        }
                    default:
                        {
                            // Only Object Type and Class have browse lists; every other field name
                            // reports the operation as not supported.
                            return ActionResult.OperationNotSupported;
                        }

                }
            }
            catch (Exception ex)
            {
                // Any exception from building the client, querying the vault or showing the form
                // is logged and turned into an Error result with the message shown to the user.
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("Browse static field failed. Error=" + ex.Message);
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Turns the properties associated with the chosen class into custom fields, mapping each
        /// property's data type to the field types the host may use.
        /// </summary>
        public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields)
        {
            try
            {
                // If we are attempting to retrieve custom fields for the template field set, return without doing anything
                if (current_field_set.Name == SUB_OBJECTS && current_field_set.Parent == current_field_set.Root)
                {
                    context.LogDebugMessage(LogLevel.Info, "GetCustomUploadFields() is not supported in this field set");
                    return ActionResult.OperationNotSupported;
                }

                // The client is built only after the Sub Objects container is rejected, so that
                // case never contacts the vault.
                if (!_connector.CreateClient(context, connection_settings, out var client))
                {
                    return ActionResult.Error;
                }

                context.LogDebugMessage(LogLevel.Info, "Getting Custom Fields");

                // The Class value is read from current_field_set itself, so the class that drives
                // the field list is the one set in whichever field set the host passed in.
                if (!TryGetIdFromDescriptor(current_field_set.Fields[CLASS].Value, out var class_id))
                {
                    context.LogDebugMessage(LogLevel.Warning, "A valid Class ID is required");
                    context.LogUserErrorMessage("A valid Class ID is required");
                    return ActionResult.Error;
                }

                var object_class = client.GetObjectClassById(class_id);

                // All property definitions are fetched once and then matched by ID against the
                // class's associated definitions.
                var definitions = client.GetPropertyDefinitions();

                context.LogDebugMessage(LogLevel.Info, "Enumerating class associated properties");

                foreach (var associated_property_def in object_class.AssociatedPropertyDefs)
                {
                    // A class may name a definition that is absent from the fetched list; it is
                    // logged and skipped rather than failing the whole call.
                    var def = definitions.FirstOrDefault(p => p.ID == associated_property_def.PropertyDef);

                    if (def == null)
                    {
                        context.LogDebugMessage(LogLevel.Warning, string.Format("Could not find property definition: Id={0}", associated_property_def.PropertyDef));
                        continue;
                    }

                    context.LogDebugMessage(LogLevel.Info, string.Format("Property: {0} DataType: {1}", def.Name, def.DataType));

                    string[] field_types = null;

                    // Integer and Integer64 share the integer type. Any data type not listed, Text
                    // excepted, falls back to the full FIELD_TYPES list, so the user chooses the
                    // type.
                    switch (def.DataType)
                    {
                        case MFDataType.Text:
                            field_types = STRING_FIELD_TYPES;
                            break;

                        case MFDataType.Lookup:
                            field_types = LOOKUP_FIELD_TYPES;
                            break;

                        case MFDataType.MultiSelectLookup:
                            field_types = MULTI_SELECT_LOOKUP_FIELD_TYPES;
                            break;

                        case MFDataType.Integer:
                        case MFDataType.Integer64:
                            field_types = INTEGER_FIELD_TYPES;
                            break;

                        case MFDataType.Floating:
                            field_types = FLOAT_FIELD_TYPES;
                            break;

                        case MFDataType.Boolean:
                            field_types = BOOLEAN_FIELD_TYPES;
                            break;

                        case MFDataType.Date:
                            field_types = DATE_FIELD_TYPES;
                            break;

                        default:
                            field_types = FIELD_TYPES;
                            break;
                    }

                    // Fields already present are left alone, so repeated calls do not duplicate
                    // them and keep whatever type and required setting the field already had.
                    if (!custom_fields.Contains(def.Name))
                    {
                        // A property the class marks as required becomes Required; unlike the
                        // built-in fields it is not AlwaysRequired.
                        var value_required_type = associated_property_def.Required ? ValueRequiredTypes.Required : ValueRequiredTypes.NotRequired;
                        // field_types[0] is the default type, e.g. "Lookup" for a lookup property;
                        // a value-list based definition also turns on the host's value list for
                        // the field.
                        custom_fields.AddField(def.Name, "", true, field_types, field_types[0],
                                               valueRequiredType: value_required_type, useValueList: def.BasedOnValueList);
                    }
                }

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("GetCustomUploadFields Ex: " + ex.Message);
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Builds one client for the whole upload and chooses the path from Parent Document alone;
        /// any exception that escapes either path is logged and returned as Error.
        /// </summary>
        public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            try
            {
                if (!_connector.CreateClient(context, connection_settings, out var client))
                {
                    return ActionResult.Error;
                }

                // Only emptiness is tested here; whether the value is a valid number is checked
                // inside UploadDocumentRevision.
                if (!string.IsNullOrEmpty(upload_field_set.BuiltinFields[PARENT_DOCUMENT].Value))
                {
                    return UploadDocumentRevision(context, client, upload_field_set, document_path, document_references);
                }
                else
                {
                    return UploadNewDocument(context, client, upload_field_set, document_path, document_references);
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("UploadDocument Ex: " + ex.Message);
                return ActionResult.Error;
            }
        }

        #endregion Public_Methods

        #region Private_Methods

        /// <summary>
        /// Builds the property values for a new object: the class lookup always comes first, then
        /// the single-file flag when set, then one value per usable field in property_fields.
        /// </summary>
        private static List<PropertyValue> GetPropertyValuesList(IContextBase context,
                                                          IEnumerable<PropertyDef> property_definitions,
                                                          int class_id, bool single_file_document,
                                                          IFieldsView<ITargetField> property_fields)
        {
            var property_values = new List<PropertyValue>();

            var class_prop = new PropertyValue();                   // PID 100; prop: class
            class_prop.PropertyDef = 100;
            class_prop.TypedValue = new TypedValue()
            {
                DataType = MFDataType.Lookup,                       // Data type = Lookup
                Lookup = new Lookup()
                {
                    Item = class_id,
                    Version = -1
                }
            };

            // Added before any user field, so the class is present even when no custom field
            // yields a value.
            property_values.Add(class_prop);

            // When false no property is added at all; CreateSubObjects always passes false, so sub
            // objects never get this property.
            if (single_file_document)
            {
                var single_file_prop = new PropertyValue();
                // Property 22 carries the boolean, which is always true inside this branch.
                single_file_prop.PropertyDef = 22;
                single_file_prop.TypedValue = new TypedValue()
                {
                    DataType = MFDataType.Boolean,
                    Value = single_file_document
                };

                property_values.Add(single_file_prop);
            }

            foreach (var field in property_fields)
            {
                // Ignored fields and fields with an empty value are skipped entirely, so an empty
                // field yields no property rather than an empty one.
                if (!field.IsIgnored && !string.IsNullOrEmpty(field.Value))
                {
                    // This exact, case-sensitive name is written to property 0 as text without any
                    // definition lookup; every other name is matched against property_definitions.
                    if (field.Name == "Name or title")
                    {
                        var name_prop = new PropertyValue();
                        name_prop.PropertyDef = 0;
                        name_prop.TypedValue = new TypedValue()
                        {
                            DataType = MFDataType.Text,
                            Value = field.Value
                        };
                        property_values.Add(name_prop);
                    }
                    else
                    {
                        // The remaining fields are matched by name against every definition passed
                        // in, not only those associated with the class.
                        context.LogDebugMessage(LogLevel.Info, "Adding custom field: " + field.Name);

                        bool field_added = false;

                        // The first definition whose name matches wins, and the break below ends
                        // the search, so two definitions sharing a name never both receive the
                        // value.
                        foreach (var prop_def in property_definitions)
                        {
                            // Matching ignores case under the current culture, so a field named
                            // "invoice number" matches a definition named "Invoice Number".
                            if (string.Equals(field.Name, prop_def.Name, StringComparison.CurrentCultureIgnoreCase))
                            {
                                context.LogDebugMessage(LogLevel.Info, "ID: " + prop_def.ID + " | Name: " + prop_def.Name + " | DataType: " + prop_def.DataType);

                                var custom_prop = new PropertyValue();
                                custom_prop.PropertyDef = prop_def.ID;

                                string value = field.Value;

                                switch (prop_def.DataType)
                                {
                                    case MFDataType.Boolean:
                                        {
                                            // The text is converted by
                                            // StringConverter.ConvertToBoolean and sent as a
                                            // boolean value.
                                            var bool_value = StringConverter.ConvertToBoolean(value);
                                            context.LogDebugMessage(LogLevel.Info, string.Format("Setting boolean field Value: {0}", bool_value));
                                            custom_prop.TypedValue = new TypedValue()
                                            {
                                                DataType = MFDataType.Boolean,
                                                Value = bool_value
                                            };
                                        }
                                        break;

                                    case MFDataType.Floating:
                                        {
                                            // A value that fails to parse is logged, and the
                                            // property is left out below with no TypedValue
                                            // set.
                                            if (double.TryParse(value, out var float_value))
                                            {
                                                context.LogDebugMessage(LogLevel.Info, string.Format("Setting float field Value: {0}", float_value));
                                                custom_prop.TypedValue = new TypedValue()
                                                {
                                                    DataType = MFDataType.Floating,
                                                    Value = float_value
                                                };
                                            }
                                            else
                                            {
                                                context.LogDebugMessage(LogLevel.Warning, "Couldn't parse float field Value: " + value);
                                            }
                                        }
                                        break;

                                    case MFDataType.Integer:
                                        {
                                            // Unlike the float case, text that Convert.ToInt32
                                            // cannot parse throws here instead of being skipped;
                                            // the exception leaves this method and is handled by
                                            // the caller's catch. Integer64 definitions fall to
                                            // the text default below, since only Integer is
                                            // matched here.
                                            var int_value = Convert.ToInt32(value);
                                            context.LogDebugMessage(LogLevel.Info, string.Format("Setting integer field Value: {0}", int_value));
                                            custom_prop.TypedValue = new TypedValue()
                                            {
                                                DataType = MFDataType.Integer,
                                                Value = int_value
                                            };
                                        }
                                        break;

                                    case MFDataType.Date:
                                        {
                                            // The converted date is sent as "yyyy-MM-dd" text, so
                                            // any time of day in the input is dropped.
                                            var date_value = StringConverter.ConvertToDate(value).ToString("yyyy-MM-dd");
                                            context.LogDebugMessage(LogLevel.Info, "Setting date field Value: " + date_value);
                                            custom_prop.TypedValue = new TypedValue()
                                            {
                                                DataType = MFDataType.Date,
                                                Value = date_value
                                            };
                                        }
                                        break;

                                    case MFDataType.Lookup:
                                        {
                                            // A single lookup takes the item ID parsed from the
                                            // field text, e.g. "15" refers to item 15.
                                            var lookup_value = StringConverter.ConvertToInteger(value);
                                            context.LogDebugMessage(LogLevel.Info, string.Format("Setting lookup field Value: {0}", lookup_value));
                                            custom_prop.TypedValue = new TypedValue()
                                            {
                                                DataType = MFDataType.Lookup,
                                                Lookup = new Lookup()
                                                {
                                                    Item = lookup_value,
                                                    Version = -1
                                                }
                                            };
                                        }
                                        break;

                                    case MFDataType.MultiSelectLookup:
                                        {
                                            // Values are separated by "||", empty pieces are
                                            // dropped and each is trimmed, so "3||7 " becomes
                                            // items 3 and 7; the query is deferred and runs again
                                            // for the log line and for the Lookups array.
                                            var lookup_values = value.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim());
                                            context.LogDebugMessage(LogLevel.Info, "Setting lookup field Value: " + string.Join(",", lookup_values));
                                            custom_prop.TypedValue = new TypedValue()
                                            {
                                                DataType = MFDataType.MultiSelectLookup,
                                                Lookups = lookup_values.Select(v => new Lookup
                                                {
                                                    Item = StringConverter.ConvertToInteger(v),
                                                    Version = -1
                                                }).ToArray()
                                            };
                                        }
                                        break;

                                    default:
                                        {
                                            context.LogDebugMessage(LogLevel.Info, "Setting text field Value: " + value);
                                            custom_prop.TypedValue = new TypedValue()
                                            {
                                                DataType = MFDataType.Text,
                                                Value = value
                                            };
                                        }
                                        break;
                                }

                                // Only the float case can leave TypedValue null; such a property
                                // is dropped rather than sent without a value.
                                if (custom_prop.TypedValue != null)
                                {
                                    property_values.Add(custom_prop);
                                }
                                // Set even when the float value was dropped, so an unparseable
                                // float is not also reported as unsupported.
                                field_added = true;
                                break;
                            }
                        }

                        // The field's name matched no definition, so its value is dropped with
                        // only a warning.
                        if (!field_added)
                        {
                            context.LogDebugMessage(LogLevel.Warning, "Class does not support the property: " + field.Name);
                        }
                    }
                }
            }

            return property_values;
        }

        /// <summary>
        /// Creates one object per usable sub object field set, each linked to parent through the
        /// parent type's owner property. It returns true only when all succeed; otherwise it
        /// destroys the ones it made and returns false.
        /// </summary>
        private static bool CreateSubObjects(IContext context, ClientWrapper client, ObjectVersion parent, IEnumerable<IFieldSet> sub_object_field_sets)
        {
            // Stays true until the loop finishes, so the finally block rolls back on every early
            // return and on any exception.
            var delete_created_sub_objects = true;

            var created_sub_objs = new List<ObjectVersion>();

            try
            {
                // Object types are fetched once and used to find the parent's type for every sub
                // object.
                var types = client.GetObjectTypes();

                foreach (var field_set in sub_object_field_sets)
                {
                    // Skipped sets neither fail the batch nor create anything.
                    if (field_set.IsIgnored)
                    {
                        context.LogDebugMessage(LogLevel.Debug, string.Format("Skipping ignored field set: Name='{0}'", field_set.Name));
                        continue;
                    }

                    if (field_set.Definition.TemplateName != SUB_OBJECT_TEMPLATE)
                    {
                        context.LogDebugMessage(LogLevel.Warning, string.Format("Skipping incorrectly configured field set, must be derrived from template '{0}': Name='{1}'", SUB_OBJECT_TEMPLATE, field_set.Name));
                        continue;
                    }

                    context.LogDebugMessage(LogLevel.Info, string.Format("Processing sub object field set '{0}'", field_set.Name));

                    // Each sub object needs its own Object Type and Class; one invalid ID returns
                    // false and the finally block destroys the sub objects already created in this
                    // batch.
                    if (!TryGetIdFromDescriptor(field_set.Fields[OBJECT_TYPE].Value, out var object_type_id))
                    {
                        context.LogDebugMessage(LogLevel.Warning, string.Format("A valid Object Type ID is required for sub object: FieldSetName='{0}'", field_set.Name));
                        context.LogUserErrorMessage(string.Format("A valid Object Type ID is required for sub object: FieldSetName='{0}'", field_set.Name));
                        return false;
                    }

                    if (!TryGetIdFromDescriptor(field_set.Fields[CLASS].Value, out var class_id))
                    {
                        context.LogDebugMessage(LogLevel.Warning, string.Format("A valid Class ID is required for sub object: FieldSetName='{0}'", field_set.Name));
                        context.LogUserErrorMessage(string.Format("A valid Class ID is required for sub object: FieldSetName='{0}'", field_set.Name));
                        return false;
                    }

                    client.GetObjectClassById(class_id);

                    // Definitions are fetched again for every sub object field set.
                    var property_definitions = client.GetPropertyDefinitions();

                    // Only the set's custom fields become properties, after the class lookup;
                    // false means no single-file property is added.
                    var prop_vals = GetPropertyValuesList(context, property_definitions, class_id, false, field_set.CustomFields);

                    //
                    // Look for owner property -- property that links this object to its parent
                    //

                    var parent_object_type = types.FirstOrDefault(type => type.ID == parent.ObjVer.Type);

                    // Without the parent's type there is no way to find the owner property, so the
                    // whole batch fails and is rolled back.
                    if (parent_object_type == null)
                    {
                        context.LogDebugMessage(LogLevel.Warning, string.Format("Could not find parent object type: ObjectTypeId={0}, FieldSetName='{1}'", parent.ObjVer.Type, field_set.Name));
                        context.LogUserErrorMessage(string.Format("Could not find parent object type: ObjectTypeId={0}, FieldSetName='{1}'", parent.ObjVer.Type, field_set.Name));
                        return false;
                    }

                    // Only a positive owner property is used; otherwise the sub object is created
                    // with no link to the parent.
                    if (parent_object_type.OwnerPropertyDef > 0)
                    {
                        context.LogDebugMessage(LogLevel.Info, string.Format("Linking sub object to parent: OwnerPropertyDef={0}, Value={1}", parent_object_type.OwnerPropertyDef, parent.ObjVer.ID));

                        var owner_prop = new PropertyValue();
                        owner_prop.PropertyDef = parent_object_type.OwnerPropertyDef;
                        owner_prop.TypedValue = new TypedValue()
                        {
                            DataType = MFDataType.Lookup,                       // Data type = Lookup
                            Lookup = new Lookup()
                            {
                                Item = parent.ObjVer.ID,
                                Version = -1
                            }
                        };

                        prop_vals.Add(owner_prop);
                    }

                    var created_obj_info = new ObjectCreationInfo()
                    {
                        PropertyValues = prop_vals.ToArray()
                    };

                    // Each object is created at once and recorded, so a later failure in the loop
                    // can destroy it in the finally block.
                    var created_obj = client.CreateObject(object_type_id, created_obj_info);
                    created_sub_objs.Add(created_obj);
                }

                // Reached only after every field set has been processed, which keeps the created
                // objects.
                delete_created_sub_objects = false;

                return true;
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Warning, ex);
                context.LogUserErrorMessage("Create sub object failed - " + ex.Message);
                return false;
            }
            finally
            {
                // Runs after a false return or an exception; a failed destroy is logged and the
                // loop moves on to the next object.
                if (delete_created_sub_objects)
                {
                    context.LogDebugMessage(LogLevel.Warning, "Destroying created sub objects");

                    foreach (var sub_obj in created_sub_objs)
                    {
                        try
                        {
                            client.DestroyObject(sub_obj.ObjVer.Type, sub_obj.ObjVer.ID);
                        }
                        catch (Exception ex)
                        {
                            context.LogException(LogLevel.Warning, ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the main object from the top-level fields, records its ID, type and version in
        /// document_references, then creates any sub objects and destroys the main object if they
        /// fail.
        /// </summary>
        private static ActionResult UploadNewDocument(IContext context, ClientWrapper client, IFieldSet upload_field_set, string document_path, IDocumentReferenceCollection document_references)
        {
            // Both flags come from the built-in fields declared in GetBuiltinUploadFields and are
            // converted by StringConverter.
            var create_document = StringConverter.ConvertToBoolean(upload_field_set.Fields[CREATE_DOCUMENT].Value);
            var single_file_document = StringConverter.ConvertToBoolean(upload_field_set.Fields[SINGLE_FILE_DOCUMENT].Value);

            if (!TryGetIdFromDescriptor(upload_field_set.Fields[OBJECT_TYPE].Value, out var object_type_id))
            {
                context.LogDebugMessage(LogLevel.Warning, "A valid Object Type ID is required");
                context.LogUserErrorMessage("A valid Object Type ID is required");
                return ActionResult.Error;
            }

            if (!TryGetIdFromDescriptor(upload_field_set.Fields[CLASS].Value, out var class_id))
            {
                context.LogDebugMessage(LogLevel.Warning, "A valid Class ID is required");
                context.LogUserErrorMessage("A valid Class ID is required");
                return ActionResult.Error;
            }

            var object_class = client.GetObjectClassById(class_id);

            var property_definitions = client.GetPropertyDefinitions();

            // single_file_document decides whether the single-file property is included in the
            // property list.
            var property_values = GetPropertyValuesList(context, property_definitions, class_id, single_file_document, upload_field_set.CustomFields);

            var object_creation_info = new ObjectCreationInfo();

            object_creation_info.PropertyValues = property_values.ToArray();

            // With Create Document false the object is created with properties only and no file.
            if (create_document)
            {
                context.LogDebugMessage(LogLevel.Info, "Opening file '" + document_path + "' for read");

                // The file is sent as a temporary upload first and only attached through
                // ObjectCreationInfo; the stream is disposed before the object is created.
                using (var file = System.IO.File.OpenRead(document_path))
                {
                    var upload_info = client.UploadTemporaryFile(file);
                    object_creation_info.Files = new UploadInfo[] { upload_info };
                }
            }

            // The object's ID and version come from the ObjectVersion returned by the create call.
            var created_obj_version = client.CreateObject(object_type_id, object_creation_info);
            var object_id_str = created_obj_version.ObjVer.ID.ToString();
            var object_version_str = created_obj_version.ObjVer.Version.ToString();

            // The same text is passed for all three value arguments of each reference.
            document_references.Add("ObjectId", "Document ID", object_id_str, object_id_str, object_id_str, DocumentReferenceTypes.EntityId);
            document_references.Add("ObjectTypeId", "Object Type ID", object_type_id.ToString(), object_type_id.ToString(), object_type_id.ToString(), DocumentReferenceTypes.EntityDetails);
            document_references.Add("Version", "Version", object_version_str, object_version_str, object_version_str, DocumentReferenceTypes.EntityDetails);

            //
            // Create sub objects
            //

            if (upload_field_set.FieldSets[SUB_OBJECTS].IsIgnored == false)
            {
                // An ignored Sub Objects set skips this step, and the upload succeeds with the
                // main object alone.
                context.LogDebugMessage(LogLevel.Info, "Creating sub objects");

                // CreateSubObjects has already destroyed its own partial results when it returns
                // false, so only the main object is destroyed here.
                if (!CreateSubObjects(context, client, created_obj_version, upload_field_set.FieldSets[SUB_OBJECTS].FieldSets))
                {
                    // Failed to create sub objects?  Destroy document and any other sub objects that may have been created
                    try
                    {
                        context.LogDebugMessage(LogLevel.Warning, "Creating sub objects failed, attempting to destroy document");

                        // A failure to destroy is only logged; the result is Error either way.
                        client.DestroyObject(created_obj_version.ObjVer.Type, created_obj_version.ObjVer.ID);
                    }
                    catch (Exception ex)
                    {
                        context.LogException(LogLevel.Warning, ex);
                    }

                    return ActionResult.Error;
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Replaces the first file of an existing object and checks it in, checking it out first
        /// unless the current user already holds the check-out, and records the resulting version
        /// and file ID.
        /// </summary>
        private static ActionResult UploadDocumentRevision(IContext context, ClientWrapper client, IFieldSet field_set, string document_path, IDocumentReferenceCollection document_references)
        {
            // Parent Document must be a plain integer such as "42"; unlike Object Type and Class,
            // "42 - Report" is rejected here.
            if (!int.TryParse(field_set.BuiltinFields[PARENT_DOCUMENT].Value, out var object_id))
            {
                context.LogDebugMessage(LogLevel.Warning, string.Format("Parent Document is not a valid number: Value={0}", field_set.BuiltinFields[PARENT_DOCUMENT].Value));
                context.LogUserErrorMessage(string.Format("Parent Document is not a valid number: Value={0}", field_set.BuiltinFields[PARENT_DOCUMENT].Value));
                return ActionResult.Error;
            }

            // Read from the built-in fields; the object type is passed with the object ID to every
            // client call below.
            if (!TryGetIdFromDescriptor(field_set.BuiltinFields[OBJECT_TYPE].Value, out var object_type_id))
            {
                context.LogDebugMessage(LogLevel.Warning, "A valid Object Type ID is required");
                context.LogUserErrorMessage("A valid Object Type ID is required");
                return ActionResult.Error;
            }

            if (!TryGetIdFromDescriptor(field_set.BuiltinFields[CLASS].Value, out var class_id))
            {
                context.LogDebugMessage(LogLevel.Warning, "A valid Class ID is required");
                context.LogUserErrorMessage("A valid Class ID is required");
                return ActionResult.Error;
            }

            ObjectVersion obj;
            // Records whether this call took the check-out, so a failed upload only checks the
            // document in when the check-out was taken here.
            var checked_out_here = false;

            try
            {
                obj = client.GetLatestVersion(object_type_id, object_id);

                // A check-out already held by this user is reused; the object is not checked out a
                // second time.
                if (obj.ObjectCheckedOutToThisUser)
                {
                    context.LogDebugMessage(LogLevel.Info, string.Format("Document is checked out to current user, getting object info: Id={0}", object_id));
                    context.LogDebugMessage(LogLevel.Info, string.Format("Version = {0}", obj.ObjVer.Version));
                }
                else
                {
                    // A check-out held by anyone else stops the upload before any file is touched.
                    if (obj.ObjectCheckedOut)
                    {
                        context.LogDebugMessage(LogLevel.Warning, "Parent document is checked out to another user");
                        context.LogUserErrorMessage("Parent document is checked out to another user");
                        return ActionResult.Error;
                    }

                    // The version returned by the check-out is the one whose file is replaced
                    // below.
                    obj = client.CheckOutLatest(object_type_id, object_id);
                    checked_out_here = true;
                    context.LogDebugMessage(LogLevel.Info, string.Format("Version = {0}", obj.ObjVer.Version));
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("Check-out document error - " + ex.Message);
                return ActionResult.Error;
            }

            // Only the first file of the object is replaced; any other files are left as they are.
            var file = obj.Files[0];

            try
            {
                context.LogDebugMessage(LogLevel.Info, "Opening file '" + document_path + "' for read");

                using (var new_file = System.IO.File.OpenRead(document_path))
                {
                    // The extension is compared without its dot, e.g. "report.PDF" gives "PDF".
                    var ext = System.IO.Path.GetExtension(document_path).Substring(1);

                    // The comparison ignores case, so "PDF" matches "pdf". A matching extension
                    // has its content replaced in place; otherwise the file is uploaded as a
                    // temporary file named with the object's title and the existing file's info is
                    // updated, keeping its ID.
                    if (string.Equals(file.Extension, ext, StringComparison.CurrentCultureIgnoreCase))
                    {
                        obj = client.UploadFileContentLatest(object_type_id, object_id, file.ID, new_file);
                    }
                    else
                    {
                        var upload_info = client.UploadTemporaryFile(new_file, obj.Title);
                        obj = client.UpdateFileInfoLatest(object_type_id, object_id, file.ID, upload_info);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed upload checks the document back in when this run checked it out, so it
                // stays locked for no one. A check-out the user already held stays as it was.
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("Upload file error - " + ex.Message);
                if (checked_out_here)
                {
                    client.CheckInLatest(object_type_id, object_id);
                }

                return ActionResult.Error;
            }

            try
            {
                // Check-in runs after every successful upload, including when the user held the
                // check-out before this call; the version it returns is the one reported.
                obj = client.CheckInLatest(object_type_id, object_id);
                context.LogDebugMessage(LogLevel.Info, string.Format("Version = {0}", obj.ObjVer.Version));
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("Check-in document error - " + ex.Message);
                return ActionResult.Error;
            }

            // The object ID is the parsed Parent Document value, and the version comes from the
            // check-in result.
            var object_id_str = object_id.ToString();
            var object_version_str = obj.ObjVer.Version.ToString();

            document_references.Add("ObjectId", "Document ID", object_id_str, object_id_str, object_id_str, DocumentReferenceTypes.EntityId);
            document_references.Add("ObjectTypeId", "Object Type ID", object_type_id.ToString(), object_type_id.ToString(), object_type_id.ToString(), DocumentReferenceTypes.EntityDetails);
            document_references.Add("Version", "Version", object_version_str, object_version_str, object_version_str, DocumentReferenceTypes.EntityDetails);
            // Unlike a new upload, a revision also records the ID of the file that was replaced.
            document_references.Add("FileId", "File ID", file.ID.ToString(), file.ID.ToString(), file.ID.ToString(), DocumentReferenceTypes.EntityDetails);

            return ActionResult.Success;
        }

        /// <summary>
        /// Parses the leading integer of an "ID - Name" descriptor; a bare number works as well.
        /// </summary>
        private static bool TryGetIdFromDescriptor(string descriptor, out int id)
        {
            // At most two parts are split off, so names that contain " - " do not matter: "3 - A -
            // B" gives "3", "12" gives "12", and null gives null.
            var id_string = descriptor?.Split(new string[] { " - " }, 2, StringSplitOptions.None).FirstOrDefault();

            // An empty or null ID part fails here, as does text such as "abc - x" in the parse
            // below.
            if (!string.IsNullOrEmpty(id_string))
            {
                if (int.TryParse(id_string, out id))
                {
                    return true;
                }
            }

            // On failure id is 0, and every caller stops before using it.
            id = 0;
            return false;
        }

        #endregion Private_Methods
    }
}
