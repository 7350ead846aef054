// Stand-in for the host's connector SDK: the upload field-set model (definitions the connector
// declares, and the field sets the host fills from them).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PriraTor.Connectors.Sdk.Core
{
    public interface ITargetField
    {
        string Name { get; }

        string Value { get; }

        bool IsIgnored { get; }
    }

    public interface IFieldsView<T> : IEnumerable<T>
    {
        T this[string name] { get; }
    }

    public interface ICustomFields
    {
        bool Contains(string name);

        void AddField(string name, string default_value, bool visible, string[] field_types, string field_type,
                      int minLength = 0, int maxLength = 0, Enum valueRequiredType = null, bool useValueList = false);
    }

    public interface IFieldSetDefinition : ICustomFields
    {
        string Name { get; }

        /// <summary>The template a field set was made from, or null.</summary>
        string TemplateName { get; }

        bool AllowArbitraryFieldNameEntry { get; set; }

        string[] AvailableFieldTypes { get; set; }

        IFieldSetDefinition Templates { get; }

        IFieldSetDefinition AddFieldSet(string name, string[] field_types, bool visible = true, Enum valueRequiredType = null);
    }

    public interface IFieldSetCollection : IEnumerable<IFieldSet>
    {
        IFieldSet this[string name] { get; }
    }

    public interface IFieldSet
    {
        string Name { get; }

        IFieldSet Parent { get; }

        IFieldSet Root { get; }

        IFieldSetDefinition Definition { get; }

        bool IsIgnored { get; }

        IFieldsView<ITargetField> Fields { get; }

        IFieldsView<ITargetField> BuiltinFields { get; }

        IFieldsView<ITargetField> CustomFields { get; }

        IFieldSetCollection FieldSets { get; }
    }

    public class FieldDefinition
    {
        public string Name, DefaultValue, FieldType;
        public string[] FieldTypes;
        /// <summary>Each side's own ValueRequiredTypes value; the stand-in host records it only.</summary>
        public Enum Required;
        public bool UseValueList;
    }

    public class FieldDefinitions : List<FieldDefinition>, ICustomFields
    {
        public bool Contains(string name) => this.Any(f => f.Name == name);

        public void AddField(string name, string default_value, bool visible, string[] field_types, string field_type,
                             int minLength = 0, int maxLength = 0, Enum valueRequiredType = null, bool useValueList = false)
        {
            Add(new FieldDefinition { Name = name, DefaultValue = default_value, FieldTypes = field_types, FieldType = field_type, Required = valueRequiredType, UseValueList = useValueList });
        }
    }

    public class FieldSetDefinition : IFieldSetDefinition
    {
        private readonly bool _isTemplates;
        private FieldSetDefinition _templates;

        public FieldSetDefinition(string name, bool is_templates = false)
        {
            Name = name;
            _isTemplates = is_templates;
        }

        public string Name { get; }

        public string TemplateName { get; private set; }

        public bool AllowArbitraryFieldNameEntry { get; set; }

        public string[] AvailableFieldTypes { get; set; }

        public FieldDefinitions BuiltinFields { get; } = new FieldDefinitions();

        /// <summary>Filled by the connector's custom-field call.</summary>
        public FieldDefinitions CustomFields { get; } = new FieldDefinitions();

        public List<FieldSetDefinition> FieldSets { get; } = new List<FieldSetDefinition>();

        public IFieldSetDefinition Templates => _templates ?? (_templates = new FieldSetDefinition(Name, true));

        public FieldSetDefinition Template(string name) => _templates?.FieldSets.FirstOrDefault(t => t.Name == name);

        public bool Contains(string name) => BuiltinFields.Contains(name) || CustomFields.Contains(name);

        public void AddField(string name, string default_value, bool visible, string[] field_types, string field_type,
                             int minLength = 0, int maxLength = 0, Enum valueRequiredType = null, bool useValueList = false)
        {
            BuiltinFields.AddField(name, default_value, visible, field_types, field_type, minLength, maxLength, valueRequiredType, useValueList);
        }

        public IFieldSetDefinition AddFieldSet(string name, string[] field_types, bool visible = true, Enum valueRequiredType = null)
        {
            var field_set = new FieldSetDefinition(name) { AvailableFieldTypes = field_types, TemplateName = _isTemplates ? name : null };
            FieldSets.Add(field_set);
            return field_set;
        }
    }

    public class TargetField : ITargetField
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public bool IsIgnored { get; set; }
    }

    public class FieldsView : List<TargetField>, IFieldsView<ITargetField>
    {
        public ITargetField this[string name] => Find(f => f.Name == name) ?? throw new KeyNotFoundException("No field: " + name);

        IEnumerator<ITargetField> IEnumerable<ITargetField>.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A field set as the host fills it: builtin fields from the definition, custom fields as set.</summary>
    public class FieldSet : IFieldSet, IFieldSetCollection
    {
        private readonly FieldSetDefinition _definition;
        private readonly List<FieldSet> _fieldSets = new List<FieldSet>();

        public FieldSet(FieldSetDefinition definition, string name = null, FieldSet parent = null)
        {
            _definition = definition;
            Name = name ?? definition.Name;
            Parent = parent;
            BuiltinFields.AddRange(definition.BuiltinFields.Select(f => new TargetField { Name = f.Name, Value = f.DefaultValue }));
            CustomFields.AddRange(definition.CustomFields.Select(f => new TargetField { Name = f.Name, Value = f.DefaultValue }));
            _fieldSets.AddRange(definition.FieldSets.Select(d => new FieldSet(d, null, this)));
        }

        public string Name { get; }

        public IFieldSet Parent { get; }

        public IFieldSet Root => Parent == null ? this : Parent.Root;

        public IFieldSetDefinition Definition => _definition;

        public bool IsIgnored { get; set; }

        public IFieldsView<ITargetField> Fields
        {
            get
            {
                var fields = new FieldsView();
                fields.AddRange(BuiltinFields);
                fields.AddRange(CustomFields);
                return fields;
            }
        }

        public FieldsView BuiltinFields { get; } = new FieldsView();

        public FieldsView CustomFields { get; } = new FieldsView();

        IFieldsView<ITargetField> IFieldSet.BuiltinFields => BuiltinFields;

        IFieldsView<ITargetField> IFieldSet.CustomFields => CustomFields;

        public IFieldSetCollection FieldSets => this;

        public IFieldSet this[string name] => _fieldSets.FirstOrDefault(f => f.Name == name) ?? throw new KeyNotFoundException("No field set: " + name);

        /// <summary>Sets a builtin field, or adds or sets a custom field.</summary>
        public void SetField(string name, string value)
        {
            var field = BuiltinFields.Find(f => f.Name == name) ?? CustomFields.Find(f => f.Name == name);
            if (field == null)
            {
                CustomFields.Add(field = new TargetField { Name = name });
            }

            field.Value = value;
        }

        /// <summary>Adds a field set made from the template of this field set's definition.</summary>
        public FieldSet AddFromTemplate(string template_name, string name)
        {
            var template = _definition.Template(template_name) ?? throw new KeyNotFoundException("No template: " + template_name);
            var field_set = new FieldSet(template, name, this);
            _fieldSets.Add(field_set);
            return field_set;
        }

        IEnumerator<IFieldSet> IEnumerable<IFieldSet>.GetEnumerator() => _fieldSets.Cast<IFieldSet>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _fieldSets.GetEnumerator();
    }
}
