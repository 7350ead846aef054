/*
 * Lets a user search a vault for a document, save one of its files into a target folder,
 * optionally check the object out, and record references that identify it. ImportDocument creates
 * a client through the connector and opens Search_Form with a search delegate bound to
 * SearchVaultObjects. Once a file is chosen, it streams the content to disk before any check-out.
 * Each result row is an ObjectFileItem that wraps one file of one object version. Any exception
 * during import is logged, shown to the user and returned as a failed action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PriraTor.Connectors.MFiles.Client.Forms;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.MFiles.Lib;

namespace PriraTor.Connectors.MFiles.Client.Actions
{
    [ActionDescriptor]
    class JobImportDocumentProvider : IJobImportDocument
    {
        /// <summary>
        /// Key of the check-out checkbox setting; ImportDocument reads its Checked state after the
        /// download to decide whether to check the object out.
        /// </summary>
        const string CHECKOUT_DOCUMENT = "CheckOutDocument";

        /// <summary>
        /// Object type passed to every vault call here: download, check-out and search.
        /// </summary>
        private const int DOCUMENT_OBJECT_TYPE_ID = 0;

        private readonly Connector _connector;

        public JobImportDocumentProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// Registers the single check-out checkbox on the import settings and always reports
        /// success.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings import_document_settings)
        {
            import_document_settings.AddCheckBoxSetting(
                CHECKOUT_DOCUMENT,
                "Check-Out Document",
                "Also check-out the selected document when importing",
                "true",
                "false", true);

            return true;
        }

        public ActionResult ImportDocument(IContext context, ISettings connection_settings, ISettings import_document_settings, IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path, IDocumentReferenceCollection document_references)
        {
            ClientWrapper client;
            // Set to null first so the early-failure and cancel paths leave it null. After the
            // download it keeps the saved path, even when check-out then fails.
            returned_document_path = null;
            
            try
            {
                if (!_connector.CreateClient(context, connection_settings, out client))
                {
                    return ActionResult.Fail;
                }

                using (Search_Form form = new Search_Form())
                {
                    List<Search_Form.ColumnBinding> column_bindings = new List<Search_Form.ColumnBinding>();
                    column_bindings.Add(new Search_Form.ColumnBinding("Name", "Title"));
                    column_bindings.Add(new Search_Form.ColumnBinding("Class", "Class"));
                    column_bindings.Add(new Search_Form.ColumnBinding("Date Modified", "DateModified"));

                    // Captures context and the created client so the form can run a new search
                    // whenever the user enters text.
                    Search_Form.SearchDelegate search_delegate = search_text => SearchVaultObjects(context, client, search_text);

                    ObjectFileItem selected;

                    if (form.ShowDialog(context, null, "Find Document to Import", column_bindings, search_delegate, context.OwnerWindow, false, out selected) == DialogResult.OK)
                    {
                        context.LogDebugMessage(LogLevel.Trace, string.Format("User selected file: ObjectId={0} FileId={1} Version={2} FileName={3}", selected.ObjectId, selected.FileId, selected.Version, selected.FileName));

                        // The saved name is the vault file name plus its extension.
                        // FileMode.Create below overwrites a file of the same name already in the
                        // folder.
                        returned_document_path = Path.Combine(target_folder, selected.FileName);

                        string version;

                        // FileShare.None keeps other handles off the file while the content is
                        // copied in.
                        using (FileStream document_file = new FileStream(returned_document_path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.None))
                        {
                            try
                            {
                                context.LogDebugMessage(LogLevel.Trace, string.Format("Downloading file {0} v{1} to '{2}'", selected.FileId, selected.Version, returned_document_path));

                                using (Stream stream = client.DownloadFileContent(DOCUMENT_OBJECT_TYPE_ID, selected.ObjectId, selected.Version.ToString(), selected.FileId))
                                {
                                    stream.CopyTo(document_file);
                                }
                            }
                            catch
                            {
                                // A failed download marks the partial file for deletion when this
                                // stream closes. The rethrow then reaches the outer catch, which
                                // returns Fail.
                                FileSystemUtil.SetStreamToBeDeletedOnClose(context, document_file);
                                throw;
                            }
                        }

                        // The recorded version is the one returned by check-out when checking out,
                        // otherwise the version the user selected. A failed check-out returns Fail
                        // after the file has already been written.
                        if (import_document_settings[CHECKOUT_DOCUMENT].Checked)
                        {
                            try
                            {
                                ObjectVersion checkout = client.CheckOut(DOCUMENT_OBJECT_TYPE_ID, selected.ObjectId, selected.Version.ToString());
                                context.LogDebugMessage(LogLevel.Trace, string.Format("Version = {0}", checkout.ObjVer.Version));
                                version = checkout.ObjVer.Version.ToString();
                            }
                            catch (Exception ex)
                            {
                                context.LogException(LogLevel.Error, ex);
                                context.LogUserErrorMessage("Check-out document error - " + ex.Message);
                                return ActionResult.Fail;
                            }
                        }
                        else
                        {
                            version = selected.Version.ToString();
                        }

                        // Four references are stored (object ID, version, file ID and file name),
                        // and only the object ID is typed as an Id.
                        document_references.Add("ObjectId", "Document ID", selected.ObjectId.ToString(), selected.ObjectId.ToString(), selected.ObjectId.ToString(), DocumentReferenceTypes.Id);
                        document_references.Add("Version", "Version", version, version, version, DocumentReferenceTypes.None);
                        document_references.Add("FileId", "File ID", selected.FileId.ToString(), selected.FileId.ToString(), selected.FileId.ToString(), DocumentReferenceTypes.None);
                        document_references.Add("FileName", "File Name", selected.FileName, selected.FileName, selected.FileName, DocumentReferenceTypes.None);

                        return ActionResult.Success;
                    }
                }

                // Reached when the dialog closes with any result other than OK.
                return ActionResult.Cancel;
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("Import Document failed - " + ex.Message);
                return ActionResult.Fail;
            }
        }

        private static List<object> SearchVaultObjects(IContext context, ClientWrapper client, string search_text)
        {
            // Blank or whitespace text yields null without contacting the vault, which is the same
            // value returned when the search throws.
            if (string.IsNullOrWhiteSpace(search_text))
            {
                return null;
            }

            try
            {
                // Classes are fetched once per search and shared by every row, so each row can
                // resolve its class name without another call.
                IEnumerable<ObjectClass> classes = client.GetObjectClasses();

                context.LogDebugMessage(LogLevel.Trace, "Searching vault objects for: " + search_text);

                QuickSearchCondition quick_search_condition = new QuickSearchCondition(SearchOperator.Contains, search_text);

                // Flattens versions into one row per file. For example, two matching versions with
                // 2 and 1 files give 3 rows. Cast to object matches the List<object> the delegate
                // returns.
                return client.GetObjects(DOCUMENT_OBJECT_TYPE_ID, quick_search_condition).SelectMany(version => version.Files.Select(file => new ObjectFileItem(version, file, classes))).Cast<object>().ToList();
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                return null;
            }
        }

        /// <summary>
        /// Read-only row bound to the search grid: Title, Class and DateModified feed its columns,
        /// and the remaining properties drive the download and references.
        /// </summary>
        public class ObjectFileItem
        {
            private readonly ObjectVersion _objectVersion;
            private readonly ObjectFile _objectFile;
            private readonly IEnumerable<ObjectClass> _classes;

            public ObjectFileItem(ObjectVersion object_version, ObjectFile object_file, IEnumerable<ObjectClass> classes)
            {
                _objectVersion = object_version;
                _objectFile = object_file;
                _classes = classes;
            }

            public int ObjectId => _objectVersion.ObjVer.ID;

            public int FileId => _objectFile.ID;

            public int Version => _objectVersion.ObjVer.Version;

            public string Class => _classes.FirstOrDefault(c => c.ID == _objectVersion.Class).Name;

            public string Title => _objectFile.Name;

            /// <summary>
            /// For example, name "Report" with extension "pdf" gives "Report.pdf". The extension is
            /// joined with a dot even when it is empty.
            /// </summary>
            public string FileName => _objectFile.Name + "." + _objectFile.Extension;

            /// <summary>
            /// Null when the file has no change time; otherwise the UTC value is converted to local
            /// time and formatted with the current culture's default format.
            /// </summary>
            public string DateModified => _objectFile.ChangeTimeUtcDate?.ToLocalTime().ToString();
        }

    }
}
