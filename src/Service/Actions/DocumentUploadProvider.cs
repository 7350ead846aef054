/*
 * Defines an upload action that either creates a new object in the repository reached through the
 * connector's client, or writes a new file revision into an existing one.
 * GetBuiltinUploadFieldsAsync declares the fixed fields and the Sub Objects template, and
 * GetCustomUploadFieldsAsync offers one custom field for each property found for the chosen class.
 * UploadDocumentAsync creates a client and routes on the Parent Document field: an empty value
 * goes to UploadNewDocument, anything else to UploadDocumentRevision. Both paths resolve Object
 * Type and Class through TryGetIdFromDescriptor, and new objects and sub objects turn their custom
 * fields into property values through GetPropertyValuesList. When a sub object fails, the sub
 * objects already created and then the new parent are destroyed, with destroy errors only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.MFiles.Lib;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.MFiles.Service.Actions
{
    /// <summary>
    /// Registers the provider under the action id UploadDocument. It keeps no state between calls
    /// beyond the connector, and every entry point builds its own client from the connection
    /// settings it is given.
    /// </summary>
    [ActionDescriptor("UploadDocument", "Upload Document", Description = "Upload a new document or revision.")]
    class DocumentUploadProvider : IUpload
    {
        /// <summary>
        /// These names serve both as the labels declared in GetBuiltinUploadFieldsAsync and as the
        /// keys used to read BuiltinFields, Fields and FieldSets during upload, so a rename must
        /// stay consistent on both sides.
        /// </summary>
        private const string OBJECT_TYPE = "Object Type";
        private const string CLASS = "Class";
        private const string CREATE_DOCUMENT = "Create Document";
        private const string PARENT_DOCUMENT = "Parent Document";
        private const string SINGLE_FILE_DOCUMENT = "Single File Document";
        private const string SUB_OBJECTS = "Sub Objects";
        private const string SUB_OBJECT_TEMPLATE = "Sub Object";
        private const string STRING_FIELD_TYPE = "String";
        private const string INTEGER_FIELD_TYPE = "Integer";
        private const string BOOLEAN_FIELD_TYPE = "Boolean";
        private const string CURRENCY_FIELD_TYPE = "Currency";
        private const string FLOAT_FIELD_TYPE = "Float";
        private const string DATE_FIELD_TYPE = "Date";
        private const string DECIMAL_FIELD_TYPE = "Decimal";
        private const string LOOKUP_FIELD_TYPE = "Lookup";
        private const string MULTI_SELECT_LOOKUP_FIELD_TYPE = "Multi Select Loookup";
        private readonly Connector _connector;
        /// <summary>
        /// Allowed-type lists passed to AddField. The first entry of each list becomes the default
        /// type in GetCustomUploadFieldsAsync, so order matters in the lists with more than one
        /// entry.
        /// </summary>
        private readonly string[] BOOLEAN_FIELD_TYPES = new string[] { BOOLEAN_FIELD_TYPE };
        private readonly string[] DATE_FIELD_TYPES = new string[] { DATE_FIELD_TYPE };
        private readonly string[] INTEGER_FIELD_TYPES = new string[] { INTEGER_FIELD_TYPE };
        private readonly string[] FLOAT_FIELD_TYPES = new string[] { FLOAT_FIELD_TYPE };
        private readonly string[] LOOKUP_FIELD_TYPES = new string[] { LOOKUP_FIELD_TYPE };
        private readonly string[] MULTI_SELECT_LOOKUP_FIELD_TYPES = new string[] { MULTI_SELECT_LOOKUP_FIELD_TYPE };
        private readonly string[] STRING_FIELD_TYPES = new string[] { STRING_FIELD_TYPE };
        /// <summary>
        /// Object Type and Class accept text or a number, because TryGetIdFromDescriptor reads
        /// either a bare number or a descriptor such as "0 - Document".
        /// </summary>
        private readonly string[] STRING_INTEGER_FIELD_TYPES = new string[] { STRING_FIELD_TYPE, INTEGER_FIELD_TYPE };
        /// <summary>
        /// Full list offered for arbitrary field entry and used as the fallback for property data
        /// types with no dedicated mapping; String is first, so it becomes the default type in that
        /// case.
        /// </summary>
        private readonly string[] FIELD_TYPES = new string[]
        {
            STRING_FIELD_TYPE,
            INTEGER_FIELD_TYPE,
            BOOLEAN_FIELD_TYPE,
            FLOAT_FIELD_TYPE,
            CURRENCY_FIELD_TYPE,
            DATE_FIELD_TYPE,
            DECIMAL_FIELD_TYPE,
            LOOKUP_FIELD_TYPE,
            MULTI_SELECT_LOOKUP_FIELD_TYPE
        };
        /// <summary>
        /// Defaults in the descriptor form that TryGetIdFromDescriptor expects. Only the part
        /// before " - " is read, so these give object type 0 and class 1.
        /// </summary>
        private const string DEFAULT_OBJECT_TYPE = "0 - Document";
        private const string DEFAULT_OBJECT_CLASS = "1 - Other document";

        /// <summary>
        /// The connector is only used to create a fresh client on each custom-field or upload
        /// request.
        /// </summary>
        public DocumentUploadProvider(Connector connector)
        {
            _connector = connector;
        }

        // Builtin fields
        public async Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSetDefinition upload_field_set, CancellationToken cancellation_token)
        {
            // Standard fields
            upload_field_set.AllowArbitraryFieldNameEntry = true;
            // Declares the fixed upload fields and the Sub Objects field set without calling the
            // repository. Arbitrary names are allowed because custom fields are matched to
            // property definitions by name at upload time, ignoring case, so a typed name works as
            // long as it matches a definition.
            upload_field_set.AvailableFieldTypes = FIELD_TYPES;
            upload_field_set.AddField(OBJECT_TYPE, DEFAULT_OBJECT_TYPE, true, STRING_INTEGER_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Required);
            upload_field_set.AddField(CLASS, DEFAULT_OBJECT_CLASS, true, STRING_INTEGER_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Required);
            // Create Document and Single File Document default to "true" and are read with
            // StringConverter.ConvertToBoolean in UploadNewDocument; the revision path never reads
            // them.
            upload_field_set.AddField(CREATE_DOCUMENT, "true", true, BOOLEAN_FIELD_TYPES, BOOLEAN_FIELD_TYPE, 0, 255, ValueRequiredTypes.Required);
            // Parent Document is optional. Left empty, UploadDocumentAsync creates a new object;
            // any value makes the upload a revision, and that value must then parse as a plain
            // integer object ID.
            upload_field_set.AddField(PARENT_DOCUMENT, "", true, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 255, ValueRequiredTypes.Optional);
            upload_field_set.AddField(SINGLE_FILE_DOCUMENT, "true", true, BOOLEAN_FIELD_TYPES, BOOLEAN_FIELD_TYPE, 0, 255, ValueRequiredTypes.Required);

            // Sub objects
            var sub_objects = upload_field_set.AddFieldSet(SUB_OBJECTS, FIELD_TYPES, true, ValueRequiredTypes.Optional);
            // Each sub object the user adds is built from this template, and CreateSubObjects
            // skips any child field set whose TemplateName is not this one. The template's Object
            // Type and Class start empty, so each sub object has to set its own IDs.
            var sub_object_template = sub_objects.Templates.AddFieldSet(SUB_OBJECT_TEMPLATE, FIELD_TYPES, true, ValueRequiredTypes.Optional);
            sub_object_template.AddField(OBJECT_TYPE, "", true, STRING_INTEGER_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Required);
            sub_object_template.AddField(CLASS, "", true, STRING_INTEGER_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Required);

            return new ActionResult(StatusCodes.Successful);
        }

        // Custom fields
        public async Task<ActionResult> GetCustomUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields, CancellationToken cancellation_token)
        {
            // Lists the properties associated with the class selected in the current field set and
            // offers each one as a custom field, narrowing the allowed types to the property's
            // data type.
            try
            {
                // The Sub Objects container directly under the root has no Class field declared
                // for it, so it is refused here; field sets below it take the normal path.
                if (current_field_set.Name == SUB_OBJECTS && current_field_set.Parent == current_field_set.Root)
                {
                    context.LogDebugMessage(LogLevel.Debug, "GetCustomUploadFieldsAsync() is not supported in this field set");
                    return new ActionResult(StatusCodes.InternalError, "Not supported");
                }

                // A client failure is returned with the connector's own status and message rather
                // than the generic internal error.
                StatusCodes status = _connector.CreateClient(context, connection_settings, out var client, out var error_message);
                if (status != StatusCodes.Successful)
                    return new ActionResult(status, error_message);

                context.LogDebugMessage(LogLevel.Debug, "Getting Custom Fields");

                // The class may be a bare number or a descriptor. "1 - Other document" yields
                // class 1, while text with no leading number stops here.
                if (!TryGetIdFromDescriptor(current_field_set.BuiltinFields[CLASS].Value, out int class_id))
                {
                    context.LogDebugMessage(LogLevel.Warning, "A valid Class ID is required");
                    return new ActionResult(StatusCodes.InternalError, "A valid Class ID is required");
                }

                var object_class = client.GetObjectClassById(class_id);
                // All property definitions are fetched once and then searched for each associated
                // property, rather than being looked up one call per property.
                var property_definitions = client.GetPropertyDefinitions();
                context.LogDebugMessage(LogLevel.Debug, "Enumerating class associated properties");
                foreach (AssociatedPropertyDef associated_property_def in object_class.AssociatedPropertyDefs)
                {
                    // An associated property with no matching definition is logged and skipped, so
                    // one unmatched reference does not block the rest.
                    var property_definition = property_definitions.FirstOrDefault(p => p.ID == associated_property_def.PropertyDef);
                    if (property_definition == null)
                    {
                        context.LogDebugMessage(LogLevel.Warning, $"Could not find property definition: Id={associated_property_def.PropertyDef}");
                        continue;
                    }

                    context.LogDebugMessage(LogLevel.Debug, $"Property: {property_definition.Name} DataType: {property_definition.DataType}");
                    // Maps the property's data type to the field types offered. A Date property
                    // gets only Date, which is also its default; Integer64 shares the Integer
                    // list; any type without a case here gets all nine types, with String as the
                    // default.
                    string[] field_types = null;
                    switch (property_definition.DataType)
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

                    // A name already among the custom fields is not added again and keeps its
                    // current settings.
                    if (!custom_fields.Contains(property_definition.Name))
                    {
                        // Properties the class marks as required map to HasValue, all others to
                        // Optional.
                        ValueRequiredTypes required = associated_property_def.Required ? ValueRequiredTypes.HasValue : ValueRequiredTypes.Optional;
                        custom_fields.AddField(property_definition.Name, "", true, field_types, field_types[0], 0, 0, required);
                    }
                }

                return new ActionResult(StatusCodes.Successful);
            }
            catch (Exception ex)
            {
                // Any exception, including those from the repository calls, is logged and turned
                // into an InternalError result instead of propagating.
                context.LogException(LogLevel.Error, ex);
                return new ActionResult(StatusCodes.InternalError, "GetCustomUploadFieldsAsync Ex: " + ex.Message);
            }
        }

        /// <summary>
        /// Entry point for the upload. Only the Parent Document value chooses the path; Create
        /// Document, Single File Document and sub objects matter only when a new object is created.
        /// Exceptions that escape either path are caught below and reported as InternalError.
        /// </summary>
        public async Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, Sdk.Core.IDocumentReferenceCollection document_references, CancellationToken cancellation_token)
        {
            try
            {
                StatusCodes status = _connector.CreateClient(context, connection_settings, out var client, out var error_message);
                if (status != StatusCodes.Successful)
                    return new ActionResult(status, error_message);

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
                return new ActionResult(StatusCodes.InternalError, "UploadDocumentAsync Ex: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the property values for a new object: first the class lookup on property
        /// definition 100, then a boolean on definition 22 only when single_file_document is true,
        /// then one value for each usable custom field. Sub objects pass false, so they never get
        /// the second entry.
        /// </summary>
        static List<PropertyValue> GetPropertyValuesList(Sdk.Core.IContextBase context, IEnumerable<PropertyDef> property_definitions, int class_id, bool single_file_document, IFieldsView<ITargetField> property_fields)
        {
            var property_value_list = new List<PropertyValue>();

            var class_property_value = new PropertyValue();
            class_property_value.PropertyDef = 100;
            class_property_value.TypedValue = new TypedValue() { DataType = MFDataType.Lookup, Lookup = new Lookup() { Item = class_id, Version = -1 } };
            property_value_list.Add(class_property_value);

            if (single_file_document)
            {
                var single_file_property = new PropertyValue();
                single_file_property.PropertyDef = 22;
                single_file_property.TypedValue = new TypedValue() { DataType = MFDataType.Boolean, Value = single_file_document };
                property_value_list.Add(single_file_property);
            }

            // Each field is matched by name against the definitions. The first definition whose
            // name is equal ignoring case in the current culture wins, and the search stops there.
            foreach (ITargetField property_field in property_fields)
            {
                // Ignored fields and empty values are left out entirely, so an empty value never
                // sets or clears a property.
                if (property_field.IsIgnored || string.IsNullOrEmpty(property_field.Value))
                    continue;

                // This exact field name bypasses the lookup and is written to definition 0 as
                // text. This comparison is case-sensitive, unlike the lookup below.
                if (property_field.Name == "Name or title")
                {
                    var name_property_value = new PropertyValue();
                    name_property_value.PropertyDef = 0;
                    name_property_value.TypedValue = new TypedValue() { DataType = MFDataType.Text, Value = property_field.Value };
                    property_value_list.Add(name_property_value);
                    continue;
                }

                context.LogDebugMessage(LogLevel.Debug, "Adding custom field: " + property_field.Name);
                bool found = false;
                foreach (PropertyDef property_definition in property_definitions)
                {
                    if (string.Equals(property_field.Name, property_definition.Name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        context.LogDebugMessage(LogLevel.Debug, "ID: " + property_definition.ID + " | Name: " + property_definition.Name + " | DataType: " + property_definition.DataType);
                        PropertyValue property_value = new PropertyValue();
                        property_value.PropertyDef = property_definition.ID;
                        string propvalue = property_field.Value;
                        // The text is converted according to the definition's data type, not the
                        // field type the user picked.
                        switch (property_definition.DataType)
                        {
                            case MFDataType.Boolean:
                                bool boolean_value = StringConverter.ConvertToBoolean(propvalue);
                                context.LogDebugMessage(LogLevel.Debug, $"Setting boolean field Value: {boolean_value}");
                                property_value.TypedValue = new TypedValue() { DataType = MFDataType.Boolean, Value = boolean_value };
                                break;
                            case MFDataType.Floating:
                                // An unparseable float leaves TypedValue unset after only a
                                // warning, so the property is not added. double.TryParse uses the
                                // current culture, so "1,5" and "1.5" parse differently depending
                                // on locale.
                                if (double.TryParse(propvalue, out double double_value))
                                {
                                    context.LogDebugMessage(LogLevel.Debug, $"Setting float field Value: {double_value}");
                                    property_value.TypedValue = new TypedValue() { DataType = MFDataType.Floating, Value = double_value };
                                }
                                else
                                {
                                    context.LogDebugMessage(LogLevel.Warning, $"Couldn't parse float field Value: " + propvalue);
                                }
                                break;
                            case MFDataType.Integer:
                                // Convert.ToInt32 throws on non-numeric or out-of-range text. The
                                // exception leaves this method and is caught by the caller, so one
                                // bad integer ends the upload with an error result.
                                int integer_value = Convert.ToInt32(propvalue);
                                context.LogDebugMessage(LogLevel.Debug, $"Setting integer field Value: {integer_value}");
                                property_value.TypedValue = new TypedValue() { DataType = MFDataType.Integer, Value = integer_value };
                                break;
                            case MFDataType.Date:
                                // Only the date part is kept, and the value is sent as a
                                // yyyy-MM-dd string rather than as a DateTime.
                                var date_value = StringConverter.ConvertToDate(propvalue).ToString("yyyy-MM-dd");
                                context.LogDebugMessage(LogLevel.Debug, $"Setting date field Value: " + date_value);
                                property_value.TypedValue = new TypedValue() { DataType = MFDataType.Date, Value = date_value };
                                break;
                            case MFDataType.Lookup:
                                // A single lookup takes the numeric item ID; the text is not
                                // resolved by name.
                                int lookup_value = StringConverter.ConvertToInteger(propvalue);
                                context.LogDebugMessage(LogLevel.Debug, $"Setting lookup field Value: {lookup_value}");
                                property_value.TypedValue = new TypedValue() { DataType = MFDataType.Lookup, Lookup = new Lookup() { Item = lookup_value, Version = -1 } };
                                break;
                            case MFDataType.MultiSelectLookup:
                                // Multiple lookup IDs are separated by "||" and then trimmed. For
                                // example, "3|| 7||||9" gives items 3, 7 and 9, because empty
                                // pieces are dropped before trimming.
                                var items = propvalue.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim());
                                context.LogDebugMessage(LogLevel.Debug, $"Setting lookup field Value: " + string.Join(",", items));
                                // items is a lazy query, so the split and trim run again here
                                // after the log line above; each piece becomes a lookup through
                                // StringConverter.ConvertToInteger.
                                property_value.TypedValue = new TypedValue() { DataType = MFDataType.MultiSelectLookup, Lookups = items.Select(v => new Lookup() { Item = StringConverter.ConvertToInteger(v), Version = -1 }).ToArray() };
                                break;
                            default:
                                context.LogDebugMessage(LogLevel.Debug, $"Setting text field Value: " + propvalue);
                                property_value.TypedValue = new TypedValue() { DataType = MFDataType.Text, Value = propvalue };
                                break;
                        }

                        // TypedValue stays null only when a float fails to parse. That field is
                        // dropped, yet it still counts as found, so no unsupported-property
                        // warning follows.
                        if (property_value.TypedValue != null)
                            property_value_list.Add(property_value);
                        found = true;
                        break;
                    }
                }

                // A name that matches no definition is only logged, and the upload continues
                // without it.
                if (!found)
                {
                    context.LogDebugMessage(LogLevel.Warning, $"Class does not support the property: {property_field.Name}");
                }
            }

            return property_value_list;
        }

        /// <summary>
        /// Creates one object for each non-ignored Sub Object field set and links it to the parent
        /// when the parent's type has an owner property. Validation failures and exceptions both
        /// return InternalError, and because destroy stays true on every early return, the finally
        /// block destroys any sub objects already created in this call. The parent is not touched
        /// here; UploadNewDocument destroys it when this method reports failure.
        /// </summary>
        static ActionResult CreateSubObjects(Sdk.Core.IContextBase context, ClientWrapper client, ObjectVersion parent, IEnumerable<IFieldSet> sub_object_field_sets)
        {
            // Cleared only after every field set has been handled, so any return or exception
            // before that point triggers the rollback in finally.
            bool destroy = true;
            var dependent_objects = new List<ObjectVersion>();
            try
            {
                // Object types are fetched once and reused to check both each sub object's type
                // and the parent's type.
                IEnumerable<ObjType> object_types = client.GetObjectTypes();
                foreach (var sub_object_field_set in sub_object_field_sets)
                {
                    if (sub_object_field_set.IsIgnored)
                    {
                        context.LogDebugMessage(LogLevel.Verbose, $"Skipping ignored field set: Name='{sub_object_field_set.Name}'");
                        continue;
                    }

                    // Child sets not made from the Sub Object template are skipped with a warning
                    // instead of failing the upload.
                    if (sub_object_field_set.Definition.TemplateName != SUB_OBJECT_TEMPLATE)
                    {
                        context.LogDebugMessage(LogLevel.Warning, $"Skipping incorrectly configured field set, must be derrived from template 'Sub Object': Name='{sub_object_field_set.Name}'");
                        continue;
                    }

                    // Object Type and Class below follow the same descriptor rules as the root
                    // fields. A missing or non-numeric value ends the whole sub-object step and
                    // rolls back the sub objects created earlier.
                    context.LogDebugMessage(LogLevel.Debug, $"Processing sub object field set '{sub_object_field_set.Name}'");

                    // Object Type
                    if (!TryGetIdFromDescriptor(sub_object_field_set.Fields[OBJECT_TYPE].Value, out int object_type_id))
                    {
                        context.LogDebugMessage(LogLevel.Warning, $"A valid Object Type ID is required for sub object: FieldSetName='{sub_object_field_set.Name}'");
                        return new ActionResult(StatusCodes.InternalError, $"A valid Object Type ID is required for sub object: FieldSetName='{sub_object_field_set.Name}'");
                    }

                    // Object Class
                    if (!TryGetIdFromDescriptor(sub_object_field_set.Fields[CLASS].Value, out int class_id))
                    {
                        context.LogDebugMessage(LogLevel.Warning, $"A valid Class ID is required for sub object: FieldSetName='{sub_object_field_set.Name}'");
                        return new ActionResult(StatusCodes.InternalError, $"A valid Class ID is required for sub object: FieldSetName= '{sub_object_field_set.Name}'");
                    }

                    // The object type must exist on the server before its ID is passed to
                    // CreateObject.
                    ObjType object_type = object_types.FirstOrDefault(type => type.ID == object_type_id);
                    if (object_type == null)
                    {
                        context.LogDebugMessage(LogLevel.Warning, $"Could not find object type: ObjectTypeId={object_type_id}, FieldSetName='{sub_object_field_set.Name}'");
                        return new ActionResult(StatusCodes.InternalError, $"Could not find object type: ObjectTypeId={object_type_id}, FieldSetName='{sub_object_field_set.Name}'");
                    }

                    // Confirm the class exists, but we don't actually use the info for anything...
                    ExtendedObjectClass object_class = client.GetObjectClassById(class_id);
                    // Definitions are fetched again for every sub object, and the values use the
                    // sub object's own class and custom fields.
                    IEnumerable<PropertyDef> property_definitions = client.GetPropertyDefinitions();
                    List<PropertyValue> property_values = GetPropertyValuesList(context, property_definitions, class_id, false, sub_object_field_set.CustomFields);

                    // Attach this object to the existing or newly created document (only works for types that support it...)
                    ObjType parent_object_type = object_types.FirstOrDefault(type => type.ID == parent.ObjVer.Type);
                    // The parent's type is looked up in the same list, and not finding it fails
                    // the step.
                    if (parent_object_type == null)
                    {
                        context.LogDebugMessage(LogLevel.Warning, $"Could not find parent object type: ObjectTypeId={parent.ObjVer.Type}, FieldSetName='{sub_object_field_set.Name}'");
                        return new ActionResult(StatusCodes.InternalError, $"Could not find parent object type: ObjectTypeId={parent.ObjVer.Type}, FieldSetName='{sub_object_field_set.Name}'");
                    }
                    // When the parent's type defines an owner property (ID above 0), the sub
                    // object gets a lookup to the parent's ID through that property; otherwise it
                    // is created unlinked.
                    if (parent_object_type.OwnerPropertyDef > 0)
                    {
                        context.LogDebugMessage(LogLevel.Debug, $"Linking sub object to parent: OwnerPropertyDef={parent_object_type.OwnerPropertyDef}, Value={parent.ObjVer.ID}");
                        var property_value = new PropertyValue();
                        property_value.PropertyDef = parent_object_type.OwnerPropertyDef;
                        property_value.TypedValue = new TypedValue() { DataType = MFDataType.Lookup, Lookup = new Lookup() { Item = parent.ObjVer.ID, Version = -1 } };
                        property_values.Add(property_value);
                    }

                    ObjectCreationInfo object_creation_info = new ObjectCreationInfo();
                    object_creation_info.PropertyValues = property_values.ToArray();
                    ObjectVersion new_object = client.CreateObject(object_type_id, object_creation_info);
                    // Each created object is recorded before the next one starts, so a later
                    // failure can destroy it.
                    dependent_objects.Add(new_object);
                }
                destroy = false;
                return new ActionResult(StatusCodes.Successful);
            }
            catch (Exception ex)
            {
                // Exceptions such as a failed CreateObject are logged as warnings and reported,
                // and the rollback still runs in finally.
                context.LogException(LogLevel.Warning, ex);
                return new ActionResult(StatusCodes.InternalError, "Create sub object failed - " + ex.Message);
            }
            finally
            {
                // Destroy errors are logged per object; they do not stop the remaining destroys or
                // change the returned result.
                if (destroy)
                {
                    context.LogDebugMessage(LogLevel.Warning, "Destroying created sub objects");
                    foreach (ObjectVersion dependent_object in dependent_objects)
                    {
                        try
                        {
                            client.DestroyObject(dependent_object.ObjVer.Type, dependent_object.ObjVer.ID);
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
        /// Creates the object with its properties and an optional file, records its references,
        /// then creates sub objects. If sub-object creation fails, the new object is destroyed and
        /// the sub-object error is returned.
        /// </summary>
        static ActionResult UploadNewDocument(IContext context, ClientWrapper client, IFieldSet upload_field_set, string document_path, Sdk.Core.IDocumentReferenceCollection document_references)
        {
            // Both flags are read from Fields. With the default "true" values, a file is attached
            // and the single-file property is added.
            bool create_document = StringConverter.ConvertToBoolean(upload_field_set.Fields[CREATE_DOCUMENT].Value);
            bool single_file_document = StringConverter.ConvertToBoolean(upload_field_set.Fields[SINGLE_FILE_DOCUMENT].Value);

            // Object type (support internal ID only)
            if (!TryGetIdFromDescriptor(upload_field_set.BuiltinFields[OBJECT_TYPE].Value, out int object_type_id))
            {
                context.LogDebugMessage(LogLevel.Warning, "A valid Object Type ID is required");
                return new ActionResult(StatusCodes.InternalError, "A valid Object Type ID is required");
            }

            // Class (support internal ID only)
            if (!TryGetIdFromDescriptor(upload_field_set.BuiltinFields[CLASS].Value, out int class_id))
            {
                context.LogDebugMessage(LogLevel.Warning, "A valid Class ID is required");
                return new ActionResult(StatusCodes.InternalError, "A valid Class ID is required");
            }

            // Confirm the class exists, but we don't actually use the info for anything...
            ExtendedObjectClass object_class = client.GetObjectClassById(class_id);

            IEnumerable<PropertyDef> property_definitions = client.GetPropertyDefinitions();

            // Custom fields become property values here. Unknown names and unparseable floats are
            // skipped, while other conversion errors throw and are caught by UploadDocumentAsync.
            List<PropertyValue> property_value_list = GetPropertyValuesList(context, property_definitions, class_id, single_file_document, upload_field_set.CustomFields);

            ObjectCreationInfo object_creation_info = new ObjectCreationInfo();
            object_creation_info.PropertyValues = property_value_list.ToArray();

            // With Create Document false, no file is uploaded and the object is created with
            // properties only.
            if (create_document)
            {
                // Upload a new file from the Upload Folder (disk path), returns an UploadInfo object that is used in the CreateObject call.
                context.LogDebugMessage(LogLevel.Debug, "Opening file '" + document_path + "' for read");
                // The stream is closed once the temporary upload returns; CreateObject then refers
                // to the upload through the UploadInfo, not through the local file.
                using (FileStream fs = File.OpenRead(document_path))
                {
                    UploadInfo upload_info = client.UploadTemporaryFile(fs);
                    object_creation_info.Files = new UploadInfo[] { upload_info };
                }
            }

            // Create the new object.
            ObjectVersion object_version = client.CreateObject(object_type_id, object_creation_info);
            // References use the ID and version returned by CreateObject, together with the object
            // type as parsed from the field.
            var id_string = object_version.ObjVer.ID.ToString();
            var version_string = object_version.ObjVer.Version.ToString();
            document_references.Add("ObjectId", "Document ID", id_string, id_string, id_string);
            document_references.Add("ObjectTypeId", "Object Type ID", object_type_id.ToString(), object_type_id.ToString(), object_type_id.ToString(), DocumentReferenceTypes.Common);
            document_references.Add("Version", "Version", version_string, version_string, version_string, DocumentReferenceTypes.Common);

            // Create sub objects
            if (!upload_field_set.FieldSets[SUB_OBJECTS].IsIgnored)
            {
                context.LogDebugMessage(LogLevel.Debug, "Creating sub objects");
                // Only the children of Sub Objects are passed on; the container itself must exist
                // in FieldSets, as GetBuiltinUploadFieldsAsync declares it.
                ActionResult sub_objects_result = CreateSubObjects(context, client, object_version, upload_field_set.FieldSets[SUB_OBJECTS].FieldSets);
                // By this point CreateSubObjects has already rolled back its own sub objects. This
                // block destroys the new parent as well, logs but otherwise ignores any destroy
                // error, and returns the sub-object error.
                if (sub_objects_result.Status != StatusCodes.Successful)
                {
                    try
                    {
                        context.LogDebugMessage(LogLevel.Warning, "Creating sub objects failed, attempting to destroy document");
                        client.DestroyObject(object_version.ObjVer.Type, object_version.ObjVer.ID);
                    }
                    catch (Exception ex)
                    {
                        context.LogException(LogLevel.Warning, ex);
                    }
                    return sub_objects_result;
                }
            }

            return new ActionResult(StatusCodes.Successful);
        }

        /// <summary>
        /// Writes a new file into the first file of an existing object. The steps run in this
        /// order: validate the IDs, take or reuse the check-out, replace the file content or the
        /// file, check in, then record references. A failure before the check-out leaves the object
        /// untouched.
        /// </summary>
        static ActionResult UploadDocumentRevision(IContext context, ClientWrapper client, IFieldSet upload_field_set, string document_path, Sdk.Core.IDocumentReferenceCollection document_references)
        {
            // Unlike Object Type and Class, the parent must be a bare integer, so a descriptor
            // such as "5 - Report" fails here.
            if (!int.TryParse(upload_field_set.BuiltinFields[PARENT_DOCUMENT].Value, out int document_id))
            {
                string parent_document_value = upload_field_set.BuiltinFields[PARENT_DOCUMENT].Value;
                context.LogDebugMessage(LogLevel.Warning, $"Parent Document is not a valid number: Value={parent_document_value}");
                return new ActionResult(StatusCodes.InternalError, $"Parent Document is not a valid number: Value={parent_document_value}");
            }

            // Object type (support internal ID only)
            if (!TryGetIdFromDescriptor(upload_field_set.BuiltinFields[OBJECT_TYPE].Value, out int object_type_id))
            {
                context.LogDebugMessage(LogLevel.Warning, "A valid Object Type ID is required");
                return new ActionResult(StatusCodes.InternalError, "A valid Object Type ID is required");
            }

            // Class (support internal ID only)
            if (!TryGetIdFromDescriptor(upload_field_set.BuiltinFields[CLASS].Value, out int class_id))
            {
                context.LogDebugMessage(LogLevel.Warning, "A valid Class ID is required");
                return new ActionResult(StatusCodes.InternalError, "A valid Class ID is required");
            }

            // Find latest version
            ObjectVersion object_version;
            // Records whether this call made the check-out, so an upload failure below undoes only
            // a check-out this call made itself.
            bool checked_out_here = false;
            try
            {
                object_version = client.GetLatestVersion(object_type_id, document_id);
                // There are three cases. If the object is checked out to this user, that check-out
                // is reused. If it is checked out to someone else, the revision is refused.
                // Otherwise this call checks it out. In the first case the final check-in still
                // runs, so the user's check-out is released on success.
                if (object_version.ObjectCheckedOutToThisUser)
                {
                    context.LogDebugMessage(LogLevel.Debug, $"Document is checked out to current user, getting object info: Id={document_id}");
                    context.LogDebugMessage(LogLevel.Debug, $"Version = {object_version.ObjVer.Version}");
                }
                else if (object_version.ObjectCheckedOut)
                {
                    context.LogDebugMessage(LogLevel.Warning, "Parent document is checked out to another user");
                    return new ActionResult(StatusCodes.InternalError, "Parent document is checked out to another user");
                }
                else
                {
                    // CheckOutLatest returns the checked-out version, and its Files supply the
                    // file to replace below.
                    object_version = client.CheckOutLatest(object_type_id, document_id);
                    checked_out_here = true;
                    context.LogDebugMessage(LogLevel.Debug, $"Version = {object_version.ObjVer.Version}");
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                return new ActionResult(StatusCodes.InternalError, "Check-out document error - " + ex.Message);
            }

            // Only single-file documents support revisions for now...
            var object_file = object_version.Files[0];

            // Upload a new file from the Upload Folder (disk path)
            // For multi-file documents, pass the file ID so the file isn't overwritten
            try
            {
                context.LogDebugMessage(LogLevel.Debug, "Opening file '" + document_path + "' for read");
                // Whichever upload call runs below reads this stream, and the stream is closed
                // afterwards.
                using (FileStream fs = File.OpenRead(document_path))
                {
                    // If the file type hasn't changed, pass only the raw data for upload
                    string new_file_type = Path.GetExtension(document_path).Substring(1);
                    // The stored extension is compared with the new one minus its dot, ignoring
                    // case. An existing "pdf" and a new "report.PDF" count as the same type, so
                    // only the content of that file ID is replaced.
                    if (string.Equals(object_file.Extension, new_file_type, StringComparison.CurrentCultureIgnoreCase))
                    {
                        object_version = client.UploadFileContentLatest(object_type_id, document_id, object_file.ID, fs);
                    }
                    // If the file type has changed, we need to upload the new file to the TemporaryFiles folder so we can use it as the file data and also change the new name
                    else
                    {
                        // A different type uploads a temporary file under the object's title, then
                        // UpdateFileInfoLatest applies that upload to the same file ID.
                        UploadInfo upload_info = client.UploadTemporaryFile(fs, object_version.Title);
                        object_version = client.UpdateFileInfoLatest(object_type_id, document_id, object_file.ID, upload_info);
                    }
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                // A check-out made above is checked back in, so a failed upload leaves no lock.
                // A check-out the caller already held stays as it was.
                if (checked_out_here)
                    client.CheckInLatest(object_type_id, document_id);
                return new ActionResult(StatusCodes.InternalError, "Upload file error - " + ex.Message);
            }

            // All changes finished, check back in.
            try
            {
                // The check-in must come after every file change, because the new version only
                // takes effect once the object is checked back in. If the upload step above fails,
                // the method returns early, after checking in only a check-out it made itself.
                object_version = client.CheckInLatest(object_type_id, document_id);
                context.LogDebugMessage(LogLevel.Debug, $"Version = {object_version.ObjVer.Version}");
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                return new ActionResult(StatusCodes.InternalError, "Check-in document error - " + ex.Message);
            }

            // Success! The document was updated. Pass some references for saving and display
            var id_string = document_id.ToString();
            // The version comes from the object returned by CheckInLatest, not from the one read
            // before the upload.
            var version_string = object_version.ObjVer.Version.ToString();
            document_references.Add("ObjectId", "Document ID", id_string, id_string, id_string);
            document_references.Add("ObjectTypeId", "Object Type ID", object_type_id.ToString(), object_type_id.ToString(), object_type_id.ToString(), DocumentReferenceTypes.Common);
            document_references.Add("Version", "Version", version_string, version_string, version_string, DocumentReferenceTypes.Common);
            // Revisions add a fourth reference: the ID of the file that was replaced.
            document_references.Add("FileId", "File ID", object_file.ID.ToString(), object_file.ID.ToString(), object_file.ID.ToString(), DocumentReferenceTypes.Common);

            return new ActionResult(StatusCodes.Successful);
        }

        /// <summary>
        /// Declares no upload settings and always reports true.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings upload_settings)
        {
            return true;
        }

        /// <summary>
        /// Reads an integer ID from a bare number or from a "&lt;id&gt; - &lt;text&gt;" descriptor.
        /// For example, "0 - Document" gives 0 and "42" gives 42, while "Document", "0-Document",
        /// an empty string or null return false with id 0.
        /// </summary>
        static bool TryGetIdFromDescriptor(string descriptor, out int id)
        {
            // The split keeps everything before the first " - "; when there is no separator, the
            // whole string is tried.
            string id_string = descriptor?.Split(new string[] { " - " }, StringSplitOptions.None).FirstOrDefault();
            if (!string.IsNullOrEmpty(id_string) && int.TryParse(id_string, out id))
                return true;

            // The out value has to be set on every path, and a failed or skipped parse leaves it
            // at 0.
            id = 0;
            return false;
        }
    }
}
