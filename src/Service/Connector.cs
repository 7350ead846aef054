/*
 * Defines the M-Files connector for the SDK: it registers the lookup, search and upload providers
 * and declares the connection settings. CreateClient turns those settings into a connected client;
 * each provider calls it per request, and CheckUserAuth calls it to test a connection.
 * CreateClient checks the settings in a fixed order and stops at the first problem, which it logs
 * and returns as an error status with a message. No interactive authorisation is offered, so
 * credentials are read from the connection settings. Heartbeat, Load and Unload do nothing beyond
 * reporting success.
 */
using System;
using System.Linq;

using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Authorisation;

using PriraTor.Connectors.MFiles.Lib;

namespace PriraTor.Connectors.MFiles.Service
{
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
        /// The list entries repeat CREDENTIALS and WINDOWS literally. CreateClient's switch matches
        /// those constants exactly and case-sensitively, so both places must change together.
        /// </summary>
        private readonly string[] AUTHENTICATION_TYPES = { "Credentials", "Windows" };

        public string Id { get; private set; } = "MFiles";
        public string DisplayName { get; private set; } = "M-Files";
        public string Description { get; private set; } = "M-Files Web Services Connector";

        public void RegisterActions(IContext context, IConnectorActions actions)
        {
            // Each factory passes this connector, so every provider instance uses it for settings
            // handling and client creation.
            actions.RegsiterType<ILookup, Actions.VaultObjectLookupProvider>(() => new Actions.VaultObjectLookupProvider(this));
            actions.RegsiterType<ISearch, Actions.VaultObjectSearchProvider>(() => new Actions.VaultObjectSearchProvider(this));
            actions.RegsiterType<IUpload, Actions.DocumentUploadProvider>(() => new Actions.DocumentUploadProvider(this));
        }

        public bool SettingDefinitions(IContext context, ISettings connection_settings)
        {
            connection_settings.AddTextSetting(SERVICE_URL,
                                               "Service URL",
                                               "The M-Files Web Service endpoint URL (i.e. \"http://m-files-server/M-Files/REST/\").",
                                               TextBoxValidations.None);

            // Credentials is the default, and the stored text is later matched exactly in
            // CreateClient.
            connection_settings.AddListSetting(AUTHENTICATION_TYPE,
                                                "Authentication Type",
                                                "The authentication type. Use Credentials to login as an M-Files user, or Windows to login as a Windows user.",
                                                CREDENTIALS,
                                                AUTHENTICATION_TYPES);

            // CreateClient requires both the username and the password for either authentication
            // type, Windows included.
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

        public StatusCodes CreateClient(IContext context,
                                        ISettings connection_settings,
                                        out ClientWrapper client,
                                        out string error_message)
        {
            // The out parameters are cleared first so that every early return leaves client null;
            // C# requires both to be assigned on every path.
            client = null;
            error_message = null;

            try
            {
                // The checks run in this order: URL, URL format, username, password, vault name,
                // then authentication type. The first check that fails sets the message, logs it
                // at error level and returns.
                var service_url = connection_settings[SERVICE_URL].Value;
                if (string.IsNullOrEmpty(service_url))
                {
                    error_message = "Service URL is required";
                    context.LogDebugMessage(LogLevel.Error, error_message);
                    return StatusCodes.AError;
                }

                if (!Uri.TryCreate(service_url, UriKind.Absolute, out var service_uri))
                {
                    error_message = "Service URL is not valid: Value=" + service_url;
                    context.LogDebugMessage(LogLevel.Error, error_message);
                    return StatusCodes.AError;
                }

                var username = connection_settings[USERNAME].Value;
                if (string.IsNullOrEmpty(username))
                {
                    error_message = "Username is required";
                    context.LogDebugMessage(LogLevel.Error, error_message);
                    return StatusCodes.AError;
                }

                var password = connection_settings[PASSWORD].Value;
                if (string.IsNullOrEmpty(password))
                {
                    error_message = "Password is required";
                    context.LogDebugMessage(LogLevel.Error, error_message);
                    return StatusCodes.AError;
                }

                var vault_name = connection_settings[VAULT_NAME].Value;
                if (string.IsNullOrEmpty(vault_name))
                {
                    error_message = "Vault Name is required";
                    context.LogDebugMessage(LogLevel.Error, error_message);
                    return StatusCodes.AError;
                }

                var auth_type = connection_settings[AUTHENTICATION_TYPE].Value;

                MFAuthType m_files_auth_type;
                // The match is exact on the stored text. "Windows" maps to a specific Windows
                // user, while "windows", an empty value or null reaches the default branch and
                // fails.
                switch (auth_type)
                {
                    case CREDENTIALS:
                        m_files_auth_type = MFAuthType.SpecificMFilesUser;
                        break;

                    case WINDOWS:
                        m_files_auth_type = MFAuthType.SpecificWindowsUser;
                        break;

                    default:
                        error_message = "Invalid authentication type: " + auth_type;
                        context.LogDebugMessage(LogLevel.Error, error_message);
                        return StatusCodes.AError;
                }

                // On success ConnectToVault supplies the client. On failure, the error_message it
                // set is returned together with AError.
                if (ClientHelper.ConnectToVault(context,
                                                service_uri,
                                                m_files_auth_type,
                                                username,
                                                password,
                                                vault_name,
                                                out client,
                                                out error_message))
                {
                    return StatusCodes.AOK;
                }

                return StatusCodes.AError;
            }
            catch (Exception ex)
            {
                // Any exception raised during validation or connection becomes AError, with the
                // exception message prefixed by the method name.
                context.LogException(LogLevel.Information, ex, true);
                error_message = "CreateClient Ex: " + ex.Message;
                return StatusCodes.AError;
            }
        }

        /// <summary>
        /// Always reports the connector as alive, without contacting the server.
        /// </summary>
        public bool Heartbeat(IContext context)
        {
            return true;
        }

        public bool InteractiveAuthorisationParameters(IContext context,
                                                       ISettings connection_settings,
                                                       InteractiveAuthorisationParameters authorisation_parameters)
        {
            // Reports that no interactive authorisation is needed; credentials come only from the
            // connection settings that CreateClient reads.
            authorisation_parameters.Type = InteractiveAuthorisationTypes.None;

            return true;
        }

        public ActionResult CheckUserAuth(IContext context,
                                          ISettings connection_settings,
                                          ClientAuthorisation client_authorisation)
        {
            try
            {
                // Authorisation is tested by building a full client from the connection settings
                // and then discarding it. client_authorisation is not read, and CreateClient's
                // status and message are returned as they are.
                var status_code = CreateClient(context,
                                               connection_settings,
                                               out var _,
                                               out var error_message);

                return new ActionResult(status_code, error_message);
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Information, ex, true);
                return new ActionResult(StatusCodes.AError, ex.Message);
            }
        }

        public bool Load(IContext context)
        {
            return true;
        }

        public bool Unload(IContext context)
        {
            return true;
        }
    }
}
