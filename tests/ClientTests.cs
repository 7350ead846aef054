/*
 * Exercises the desktop connector loaded as "Client" against the vault that VaultTest provides.
 * Each test takes an action and its settings from the host with host.Action, sets values, runs the
 * action, then checks the result, the context's messages and the vault objects. Every dialog an
 * action opens is answered by DialogDriver.Answering, which runs the callback on the form while
 * the action runs. Vault state is changed beforehand through a separate signed-in user (bob), so
 * that check-out state can be seen from the connector's side.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Host;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using Xunit;

namespace MFiles.Tests
{
    /// <summary>The desktop connector; its dialogs are answered through their controls (under xvfb-run).</summary>
    public class ClientTests : VaultTest
    {
        /// <summary>
        /// Builds the upload field set the way the host would: the connector first fills the
        /// FieldSetDefinition with its builtin fields, then Fields turns the "name=value" strings
        /// into field values against it. The reference collection is fresh on each call, so nothing
        /// is read back from it.
        /// </summary>
        private ActionResult Upload(ConnectorHost host, string document_path, params string[] fields)
        {
            var upload = host.Action<IUploadDocument>(out var settings);
            var definition = new FieldSetDefinition("Upload");
            upload.GetBuiltinUploadFields(host.Context, host.ConnectionSettings, settings, definition);
            return upload.UploadDocument(host.Context, host.ConnectionSettings, settings, Fields(definition, fields), document_path, null, new DocumentReferenceCollection(), null);
        }

        [Fact]
        public void CreateClient_signs_in_and_shows_a_bad_setting_to_the_user()
        {
            var host = Load("Client");
            // CreateClient is called through reflection, so it needs no interface; the third
            // argument is passed as null.
            var create_client = host.Connector.GetType().GetMethod("CreateClient");
            Assert.True((bool)create_client.Invoke(host.Connector, new object[] { host.Context, host.ConnectionSettings, null }));
            // The connection settings must keep this order, which is how they are listed to the
            // user.
            Assert.Equal(new[] { "ServiceUrl", "AuthenticationType", "Username", "Password", "VaultName" }, host.ConnectionSettings.Select(s => s.Id));

            // The override "VaultName=" empties one connection setting, so any action should fail
            // before it reaches the vault.
            var refused = Load("Client", "VaultName=");
            Assert.Equal(ActionResult.Fail, refused.Action<IKfiBrowse>(out var settings).GetFieldValues(refused.Context, refused.ConnectionSettings, settings, new List<string>(), new List<string>()));
            // A setting error is reported to the user through Context.Messages with the "[User
            // error]" prefix, not only through the result.
            Assert.Contains("[User error] Vault Name is required", refused.Context.Messages);
        }

        [Fact]
        public void Import_downloads_the_chosen_document_and_checks_it_out()
        {
            var host = Load("Client");
            var import = host.Action<IJobImportDocument>(out var settings);
            // The file already in the target folder is longer than the vault copy, so the
            // exact-content check below only passes if the import replaces the whole file and
            // leaves no tail.
            var target = Path.GetDirectoryName(Temp("Invoice 1001.txt", "An older and longer copy of the invoice that the import replaces\n"));
            var references = new DocumentReferenceCollection();
            string path = null;
            // A check-out and check-in without changes: object version 2 keeps the file of version 1.
            var bob = SignIn("bob", "bob-pass");
            bob.CheckOutLatest(0, 2);
            bob.CheckInLatest(0, 2);

            // The dialog is searched for "invoice" and the first hit is picked; the out path is
            // set by the import itself.
            var result = DialogDriver.Answering(form => DialogDriver.SearchAndPick(form, "invoice", 0),
                () => import.ImportDocument(host.Context, host.ConnectionSettings, settings, new string[0], new string[0], target, out path, references));

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal("Invoice 1001: 3 units, 150.00\n", File.ReadAllText(Path.Combine(target, "Invoice 1001.txt")));
            // Version=3 follows bob's check-in at version 2 and the import's own check-out, and
            // FileId=1 is the file carried over from version 1.
            Assert.Equal("ObjectId=2,Version=3,FileId=1,FileName=Invoice 1001.txt", string.Join(",", references.Select(r => r.Name + "=" + r.Value)));
            // The check-out is made as the connector's signed-in user, alice, not as bob.
            Assert.Equal("alice", Object(0, 2).CheckedOutTo);
        }

        [Fact]
        public void Import_without_check_out_or_choice()
        {
            var host = Load("Client");
            var import = host.Action<IJobImportDocument>(out var settings);
            // With the check box cleared the import only downloads, so the object keeps its
            // version and stays checked in.
            settings["CheckOutDocument"].Checked = false;
            var references = new DocumentReferenceCollection();
            var target = Path.GetDirectoryName(Temp("x", ""));

            Assert.Equal(ActionResult.Success, DialogDriver.Answering(form => DialogDriver.SearchAndPick(form, "report", 0),
                () => import.ImportDocument(host.Context, host.ConnectionSettings, settings, new string[0], new string[0], target, out _, references)));
            Assert.Equal("1", references.Single(r => r.Name == "Version").Value);
            Assert.Null(Object(0, 1).CheckedOutTo);

            // A search with no hits leaves nothing to pick at index 0, so the dialog closes
            // without a choice and the import reports Cancel rather than a failure.
            Assert.Equal(ActionResult.Cancel, DialogDriver.Answering(form => DialogDriver.SearchAndPick(form, "no such document", 0),
                () => import.ImportDocument(host.Context, host.ConnectionSettings, settings, new string[0], new string[0], target, out _, references)));
        }

        [Fact]
        public void Kfi_browse_setting_chooses_an_object_type()
        {
            var host = Load("Client");
            host.Action<IKfiBrowse>(out var settings);
            // Browse raises the connector's SettingBrowsing handler, which opens the dialog;
            // choosing an item stores its text as the setting's value and returns true.
            Assert.True(DialogDriver.Answering(form => DialogDriver.Choose(form, "101 - Customers"), () => settings.Browse("ObjectType", host.Context, host.ConnectionSettings)));
            Assert.Equal("101 - Customers", settings["ObjectType"].Value);

            // Choosing an item that is not in the list gives no new value, so Browse returns false
            // and the earlier value stays.
            Assert.False(DialogDriver.Answering(form => DialogDriver.Choose(form, "not listed"), () => settings.Browse("ObjectType", host.Context, host.ConnectionSettings)));
            Assert.Equal("101 - Customers", settings["ObjectType"].Value);
        }

        [Fact]
        public void Kfi_values_show_names_and_hide_ids()
        {
            var host = Load("Client");
            var kfi = host.Action<IKfiBrowse>(out var settings);
            // The object type is given as "id - name"; the connector needs the leading id, as
            // shown by the failure at the end with "Customers" alone.
            settings["ObjectType"].Value = "101 - Customers";
            settings["DisplayAsList"].Checked = true;
            var names = new List<string>();
            var ids = new List<string>();

            Assert.Equal(ActionResult.Success, kfi.GetFieldValues(host.Context, host.ConnectionSettings, settings, names, ids));
            kfi.GetKfiFieldType(host.Context, host.ConnectionSettings, settings, out var field_type);
            kfi.FieldReturnsHiddenData(host.Context, host.ConnectionSettings, settings, out var hidden);
            Assert.Equal(new[] { "Acme Corporation", "Globex" }, names);
            Assert.Equal(new[] { "1", "2" }, ids);
            Assert.Equal(KfiFieldTypes.Validated, field_type);
            Assert.True(hidden);

            // Without the leading id the value does not parse, and GetFieldValues returns Failure.
            settings["ObjectType"].Value = "Customers";
            Assert.Equal(ActionResult.Failure, kfi.GetFieldValues(host.Context, host.ConnectionSettings, settings, names, ids));
        }

        [Fact]
        public void Kfi_browse_dialog_hands_back_the_chosen_item_and_keeps_its_position()
        {
            var host = Load("Client");
            var kfi = host.Action<IKfiBrowse>(out var settings);
            settings["ObjectType"].Value = "101 - Customers";
            // The position is stored as "x,y", and the dialog opens at that point.
            settings["SearchFormPosition"].Value = "40,50";
            var names = new List<string>();
            var ids = new List<string>();

            var result = DialogDriver.Answering(form =>
            {
                // Checks that the saved position was applied before the dialog is moved.
                Assert.Equal(new System.Drawing.Point(40, 50), form.Location);
                form.Location = new System.Drawing.Point(70, 80);
                // "GLOB" matches "Globex" regardless of case, and the first hit is taken.
                DialogDriver.SearchAndPick(form, "GLOB", 0);
            }, () => kfi.ShowBrowseDialog(host.Context, host.ConnectionSettings, settings, names, ids));

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal("Globex=2", names.Single() + "=" + ids.Single());
            // The moved position is written back to the setting once the dialog closes.
            Assert.Equal("70,80", settings["SearchFormPosition"].Value);
        }

        [Fact]
        public void Upload_fields_and_static_field_browsing()
        {
            var host = Load("Client");
            var upload = host.Action<IUploadDocument>(out var settings);
            var definition = new FieldSetDefinition("Upload");
            upload.GetBuiltinUploadFields(host.Context, host.ConnectionSettings, settings, definition);
            // Object Type and Class are given as "id - name", as the custom fields are looked up
            // by the class.
            var fields = Fields(definition, "Object Type=101 - Customer", "Class=3 - Customer");

            Assert.Equal(ActionResult.Success, upload.GetCustomUploadFields(host.Context, host.ConnectionSettings, settings, fields, definition.CustomFields));
            Assert.Equal("Name or title:Required", string.Join(",", definition.CustomFields.Select(f => $"{f.Name}:{f.Required}")));
            // Custom fields are only offered for the top field set; asking for the "Sub Objects"
            // field set gives OperationNotSupported.
            Assert.Equal(ActionResult.OperationNotSupported, upload.GetCustomUploadFields(host.Context, host.ConnectionSettings, settings, fields.FieldSets["Sub Objects"], definition.CustomFields));

            var value = "";
            // The value is passed by ref and replaced with the item chosen in the dialog; each
            // static field opens its own list.
            Assert.Equal(ActionResult.Success, DialogDriver.Answering(form => DialogDriver.Choose(form, "3 - Customer"),
                () => upload.BrowseStaticFieldValue(host.Context, host.ConnectionSettings, settings, fields, "Class", ref value)));
            Assert.Equal("3 - Customer", value);
            Assert.Equal(ActionResult.Success, DialogDriver.Answering(form => DialogDriver.Choose(form, "102 - Contact person"),
                () => upload.BrowseStaticFieldValue(host.Context, host.ConnectionSettings, settings, fields, "Object Type", ref value)));
            Assert.Equal("102 - Contact person", value);
        }

        [Fact]
        public void Upload_creates_a_document()
        {
            // Regions is a multi-value field whose values are separated by "||".
            var result = Upload(Load("Client"), Temp("notes.txt", "client notes"), "Name or title=Notes", "Class=2 - Report", "Document date=2024-03-05", "Regions=2||4");

            Assert.Equal(ActionResult.Success, result);
            var version = Object(0, 4).Latest;
            // The new document becomes object 4 of type 0; property 100 holds the class id and
            // property 1007 the regions joined with commas.
            Assert.Equal("Notes:2:2,4:client notes", $"{version.Title}:{Property(version, 100)}:{Property(version, 1007)}:{Encoding.UTF8.GetString(version.Files[0].Content)}");
        }

        [Fact]
        public void Upload_revision_refuses_another_users_check_out_then_revises()
        {
            var bob = SignIn("bob", "bob-pass");
            bob.CheckOutLatest(0, 3);
            var host = Load("Client");
            // While bob holds the check-out, a revision of document 3 returns Error and tells the
            // user why.
            Assert.Equal(ActionResult.Error, Upload(host, Temp("a.txt", "a"), "Parent Document=3"));
            Assert.Contains("[User error] Parent document is checked out to another user", host.Context.Messages);

            bob.CheckInLatest(0, 3);
            // A fresh host is loaded, so nothing from the refused attempt carries over.
            Assert.Equal(ActionResult.Success, Upload(Load("Client"), Temp("notice.pdf", "%PDF"), "Parent Document=3"));
            var file = Object(0, 3).Latest.Files.Single();
            // The file keeps the document's name "Service notice" but takes the new extension, and
            // its version is 3 after bob's check-out and check-in made version 2.
            Assert.Equal("3:Service notice.pdf:%PDF", $"{file.Version}:{file.Name}.{file.Extension}:{Encoding.UTF8.GetString(file.Content)}");
        }
    }
}
