/*
 * Declares five connection settings and turns their stored values into a signed-in vault client;
 * the same constants serve as keys in SettingDefinitions and in CreateClient, so renaming one
 * changes both the stored setting and the lookup. CreateClient checks the values in a fixed order,
 * maps the chosen authentication type to an MFAuthType and passes everything to
 * ClientHelper.ConnectToVault. RegisterActions gives each action provider this connector through a
 * factory, so providers are made only when requested.
 */
using System;
using System.Linq;

using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;

using PriraTor.Connectors.MFiles.Lib;

namespace PriraTor.Connectors.MFiles.Client
{
    /// <summary>
    /// Desktop connector entry point for the M-Files vault web service. It declares the same
    /// connection settings as the service connector, builds a vault client from them, and registers
    /// the job import, KFI browse and upload actions.
    /// </summary>
    internal class Connector : IConnector
    {
        // mfiles connection names:
        private const string SERVICE_URL = "ServiceUrl";
        private const string USERNAME = "Username";
        private const string PASSWORD = "Password";
        private const string AUTHENTICATION_TYPE = "AuthenticationType";
        private const string VAULT_NAME = "VaultName";

        // connection setting values:
        private const string CREDENTIALS = "Credentials";
        private const string WINDOWS = "Windows";
        /// <summary>
        /// The list setting offers these two values; CreateClient's switch accepts only these, so
        /// any other stored value fails with "Invalid authentication type".
        /// </summary>
        private readonly string[] AUTHENTICATION_TYPES = { CREDENTIALS, WINDOWS };

        public string Id { get; private set; } = "MFiles";
        public string DisplayName { get; private set; } = "M-Files";
        public string Description { get; private set; } = "M-Files Web Services Connector";

        /// <summary>
        /// The context is not used here; each lambda builds a new provider with this connector each
        /// time the SDK calls it.
        /// </summary>
        public void RegisterActions(IContext context, IConnectorActions actions)
        {
            actions.RegsiterType<IJobImportDocument, Actions.JobImportDocumentProvider>(() => new Actions.JobImportDocumentProvider(this));
            actions.RegsiterType<IKfiBrowse, Actions.KfiBrowseProvider>(() => new Actions.KfiBrowseProvider(this));
            actions.RegsiterType<IUploadDocument, Actions.UploadDocumentProvider>(() => new Actions.UploadDocumentProvider(this));
        }

        /// <summary>
        /// Returns true whether or not the settings were already present; the keys given here are
        /// the ones CreateClient reads back.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings connection_settings)
        {
            connection_settings.AddTextSetting(SERVICE_URL,
                                               "Service URL",
                                               "The M-Files Web Service endpoint URL (i.e. \"http://m-files-server/M-Files/REST/\").",
                                               TextBoxValidations.None);

            // Credentials is the preselected value, so a new connection uses M-Files user login
            // unless changed.
            connection_settings.AddListSetting(AUTHENTICATION_TYPE,
                                                "Authentication Type",
                                                "The authentication type. Use Credentials to login as an M-Files user, or Windows to login as a Windows user.",
                                                CREDENTIALS,
                                                AUTHENTICATION_TYPES);

            connection_settings.AddTextSetting(USERNAME,
                                               "User",
                                               "The login username",
                                               TextBoxValidations.None);

            connection_settings.AddPasswordSetting(PASSWORD,
                                                   PASSWORD,
                                                   "The login password");

            connection_settings.AddTextSetting(VAULT_NAME,
                                               "Vault",
                                               "Enter the M-Files Vault name",
                                               TextBoxValidations.None);

            return true;
        }

        /// <summary>
        /// Settings are checked in the service connector's order with its messages. On any failure
        /// the message is shown to the user, client stays null and false is returned.
        /// </summary>
        public bool CreateClient(IContext context, ISettings connection_settings, out ClientWrapper client)
        {
            // Assigned first so that every early return, including the catch, leaves the out
            // parameter null.
            client = null;

            try
            {
                var service_url = connection_settings[SERVICE_URL].Value;
                if (string.IsNullOrEmpty(service_url))
                {
                    return Fail(context, "Service URL is required");
                }

                if (!Uri.TryCreate(service_url, UriKind.Absolute, out var service_uri))
                {
                    return Fail(context, "Service URL is not valid: Value=" + service_url);
                }

                var username = connection_settings[USERNAME].Value;
                if (string.IsNullOrEmpty(username))
                {
                    return Fail(context, "Username is required");
                }

                var password = connection_settings[PASSWORD].Value;
                if (string.IsNullOrEmpty(password))
                {
                    return Fail(context, "Password is required");
                }

                var vault_name = connection_settings[VAULT_NAME].Value;
                if (string.IsNullOrEmpty(vault_name))
                {
                    return Fail(context, "Vault Name is required");
                }

                // Not checked for empty like the others; an empty value falls to the switch
                // default and fails as an invalid type.
                var auth_type = connection_settings[AUTHENTICATION_TYPE].Value;

                MFAuthType m_files_auth_type;
                switch (auth_type)
                {
                    case CREDENTIALS:
                        // Credentials maps to a specific M-Files user login.
                        m_files_auth_type = MFAuthType.SpecificMFilesUser;
                        break;

                    case WINDOWS:
                        // Windows maps to a specific Windows user, which ConnectToVault marks with
                        // its Windows flag.
                        m_files_auth_type = MFAuthType.SpecificWindowsUser;
                        break;

                    default:
                        return Fail(context, "Invalid authentication type: " + auth_type);
                }

                // ConnectToVault logs its own failure, so only the user is told here.
                if (!ClientHelper.ConnectToVault(context,
                                                 service_uri,
                                                 m_files_auth_type,
                                                 username,
                                                 password,
                                                 vault_name,
                                                 out client,
                                                 out var error_message))
                {
                    // error_message is set by ConnectToVault on every false return.
                    context.LogUserErrorMessage(error_message);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Catches anything the settings lookups or ConnectToVault throw beyond what
                // ConnectToVault handles itself, logging the exception and then telling the user
                // its message.
                context.LogException(LogLevel.Error, ex, true);
                context.LogUserErrorMessage("CreateClient Ex: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the message both to the debug log at Error level and to the user, and returns
        /// false so callers can end with return Fail(...).
        /// </summary>
        private static bool Fail(IContext context, string error_message)
        {
            context.LogDebugMessage(LogLevel.Error, error_message);
            context.LogUserErrorMessage(error_message);
            return false;
        }
    }
}
