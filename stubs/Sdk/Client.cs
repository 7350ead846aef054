// Stand-in for the host's connector SDK: the desktop (client) side.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Client
{
    /// <summary>One value per meaning: Fail is Failure, Cancel is Canceled.</summary>
    public enum ActionResult { Success, Failure, Fail = Failure, Canceled, Cancel = Canceled, Error, OperationNotSupported }

    public interface IContext : IContextBase
    {
        IWin32Window OwnerWindow { get; }

        FormTools FormTools { get; }

        void LogUserErrorMessage(string message);
    }

    public interface IConnector
    {
        string Id { get; }

        string DisplayName { get; }

        string Description { get; }

        bool SettingDefinitions(IContext context, ISettings connection_settings);

        void RegisterActions(IContext context, IConnectorActions actions);
    }

    public class SettingBrowsingEventArgs : EventArgs
    {
        public SettingBrowsingEventArgs(IContext context, ISettings connection_settings, ISettings action_settings, ISetting current_setting)
        {
            Context = context;
            ConnectionSettings = connection_settings;
            ActionSettings = action_settings;
            CurrentSetting = current_setting;
        }

        public IContext Context { get; }

        public ISettings ConnectionSettings { get; }

        public ISettings ActionSettings { get; }

        public ISetting CurrentSetting { get; }

        public bool Cancel { get; set; }

        /// <summary>The value the setting takes when the handler does not cancel.</summary>
        public string NewValue { get; set; }
    }

    public class FormTools
    {
        /// <summary>
        /// A list dialog: the items, with selected_value chosen when it is one of them. OK with an
        /// item chosen gives Success and that item; anything else gives Canceled and the old value.
        /// </summary>
        public ActionResult ShowChooseFromListForm(string title, string prompt, IEnumerable<string> items, string selected_value,
                                                   out string new_value, string help_text = "", IWin32Window owner_window = null)
        {
            new_value = selected_value;
            using (var form = new Form { Text = title, Width = 360, Height = 400, StartPosition = FormStartPosition.CenterParent })
            {
                var list = new ListBox { Name = "itemsListBox", Dock = DockStyle.Fill };
                list.Items.AddRange(items.Cast<object>().ToArray());
                list.SelectedItem = selected_value;
                var ok = new Button { Name = "okButton", Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                var cancel = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
                form.Controls.Add(list);
                form.Controls.Add(new Label { Text = prompt, Dock = DockStyle.Top });
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                list.DoubleClick += (s, e) => { if (list.SelectedItem != null) form.DialogResult = DialogResult.OK; };

                if (form.ShowDialog(owner_window) != DialogResult.OK || list.SelectedItem == null)
                {
                    return ActionResult.Canceled;
                }

                new_value = (string)list.SelectedItem;
                return ActionResult.Success;
            }
        }
    }
}

namespace PriraTor.Connectors.Sdk.Client.Actions
{
    using PriraTor.Connectors.Sdk.Client;

    public enum KfiFieldTypes { KeyOnly, Validated }

    public interface IJobImportDocument
    {
        bool SettingDefinitions(IContext context, ISettings import_document_settings);

        ActionResult ImportDocument(IContext context, ISettings connection_settings, ISettings import_document_settings,
                                    IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder,
                                    out string returned_document_path, IDocumentReferenceCollection document_references);
    }

    public interface IKfiBrowse
    {
        bool SettingDefinitions(IContext context, ISettings kfi_field_settings);

        ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type);

        ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data);

        ActionResult GetFieldValues(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values);

        ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values);
    }
}

namespace PriraTor.Connectors.Sdk.Client.Actions.Upload
{
    using PriraTor.Connectors.Sdk.Client;

    public enum ValueRequiredTypes { NotRequired, Required, AlwaysRequired }

    /// <summary>What the host knows of the document being uploaded.</summary>
    public interface IDocumentInfo
    {
    }

    public interface IUploadDocument
    {
        bool SettingDefinitions(IContext context, ISettings upload_settings);

        ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set);

        ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value);

        ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields);

        ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set,
                                    string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info);
    }
}
