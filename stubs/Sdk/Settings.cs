// Stand-in for the host's connector SDK: settings as the host builds them from SettingDefinitions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PriraTor.Connectors.Sdk.Core
{
    public interface ISetting
    {
        string Id { get; }

        string Name { get; }

        string Value { get; set; }

        /// <summary>A check box is checked when its value is its checked value.</summary>
        bool Checked { get; set; }

        bool Visible { get; set; }
    }

    public interface ISettings : IEnumerable<ISetting>
    {
        ISetting this[string id] { get; }

        event EventHandler<Client.SettingBrowsingEventArgs> SettingBrowsing;

        void AddTextSetting(string id, string name, string description, TextBoxValidations validation = TextBoxValidations.None, string default_value = "");

        void AddPasswordSetting(string id, string name, string description);

        void AddListSetting(string id, string name, string description, string default_value, string[] values);

        void AddListSetting(string id, string name, string description, ConnectorEditModes edit_mode, string default_value, string[] values);

        void AddCheckBoxSetting(string id, string name, string description, string checked_value = "true", string unchecked_value = "false", bool default_checked = false);

        void AddBrowseSetting(string id, string name, string description, ConnectorBrowseButtons browse_button, ConnectorEditModes edit_mode, string default_value);
    }

    public class Setting : ISetting
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public string CheckedValue { get; set; }

        public string UncheckedValue { get; set; }

        public bool Visible { get; set; } = true;

        public bool Checked
        {
            get { return CheckedValue != null && string.Equals(Value, CheckedValue, StringComparison.OrdinalIgnoreCase); }
            set { Value = value ? CheckedValue : UncheckedValue; }
        }
    }

    public class Settings : ISettings
    {
        private readonly List<Setting> _settings = new List<Setting>();

        public event EventHandler<Client.SettingBrowsingEventArgs> SettingBrowsing;

        /// <summary>Unknown ids throw, as a missing definition is a connector fault.</summary>
        public ISetting this[string id] => _settings.FirstOrDefault(s => s.Id == id) ?? throw new KeyNotFoundException("No setting: " + id);

        public bool Contains(string id) => _settings.Any(s => s.Id == id);

        public void AddTextSetting(string id, string name, string description, TextBoxValidations validation = TextBoxValidations.None, string default_value = "")
        {
            Add(new Setting { Id = id, Name = name, Value = default_value });
        }

        public void AddPasswordSetting(string id, string name, string description)
        {
            Add(new Setting { Id = id, Name = name, Value = "" });
        }

        public void AddListSetting(string id, string name, string description, string default_value, string[] values)
        {
            Add(new Setting { Id = id, Name = name, Value = default_value });
        }

        public void AddListSetting(string id, string name, string description, ConnectorEditModes edit_mode, string default_value, string[] values)
        {
            AddListSetting(id, name, description, default_value, values);
        }

        public void AddCheckBoxSetting(string id, string name, string description, string checked_value = "true", string unchecked_value = "false", bool default_checked = false)
        {
            Add(new Setting { Id = id, Name = name, CheckedValue = checked_value, UncheckedValue = unchecked_value, Value = default_checked ? checked_value : unchecked_value });
        }

        public void AddBrowseSetting(string id, string name, string description, ConnectorBrowseButtons browse_button, ConnectorEditModes edit_mode, string default_value)
        {
            Add(new Setting { Id = id, Name = name, Value = default_value });
        }

        /// <summary>
        /// What the host does when the user presses a setting's browse button: raises
        /// SettingBrowsing and keeps the new value unless a handler cancelled. Returns whether the
        /// value was taken.
        /// </summary>
        public bool Browse(string id, Client.IContext context, ISettings connection_settings)
        {
            var args = new Client.SettingBrowsingEventArgs(context, connection_settings, this, this[id]);
            SettingBrowsing?.Invoke(this, args);
            if (args.Cancel || args.NewValue == null)
            {
                return false;
            }

            this[id].Value = args.NewValue;
            return true;
        }

        public IEnumerator<ISetting> GetEnumerator() => _settings.Cast<ISetting>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void Add(Setting setting)
        {
            _settings.RemoveAll(s => s.Id == setting.Id);
            _settings.Add(setting);
        }
    }
}

namespace PriraTor.Connectors.Sdk.Extensions
{
    using PriraTor.Connectors.Sdk.Core;

    public static class SettingExtensions
    {
        /// <summary>The value as a number, or default_value when it is empty or not a number.</summary>
        public static int ValueAsInt32(this ISetting setting, int default_value)
        {
            return int.TryParse(setting?.Value, out var value) ? value : default_value;
        }
    }
}
