/*
 * Signs in to a vault in two requests over one ClientWrapper: the vault list is fetched with
 * username and password headers, then an authentication token is requested for the matching
 * vault's GUID. On success the credential headers are replaced by the token, so every later call
 * on the returned client carries only that token.
 */
using System;
using System.Linq;
using System.Net;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.MFiles.Lib
{
    public static class ClientHelper
    {
        /// <summary>
        /// Signs in to the named vault as an M-Files user, or as a Windows user for the Windows
        /// authentication types. On failure client is null and error_message says what failed
        /// (server not reached, login refused, no vault of that name); it is also logged.
        /// </summary>
        public static bool ConnectToVault(IContextBase context,
                                          Uri service_uri,
                                          MFAuthType auth_type,
                                          string username,
                                          string password,
                                          string vault_name,
                                          out ClientWrapper client,
                                          out string error_message)
        {
            client = null;
            error_message = null;

            // Both Windows types set the WindowsUser flag, in the headers and in the token
            // request.
            var windows_user = auth_type == MFAuthType.SpecificWindowsUser || auth_type == MFAuthType.LoggedOnWindowsUser;
            var connection = new ClientWrapper(service_uri);
            // These headers go with every request this wrapper sends until they are cleared after
            // the token arrives.
            connection.Headers["X-Username"] = username;
            connection.Headers["X-Password"] = password;
            if (windows_user)
            {
                connection.Headers["X-WindowsUser"] = "true";
            }

            try
            {
                context.LogDebugMessage(LogLevel.Debug, $"Connecting to vault '{vault_name}' at {service_uri} as {username}");

                // Only online vaults are listed, and the name compares ignoring case, so "sales"
                // finds "Sales"; with two matches the first one is used.
                var vault = connection.Get<Vault[]>("server/vaults?online=true")
                                      .FirstOrDefault(v => string.Equals(v.Name, vault_name, StringComparison.OrdinalIgnoreCase));
                if (vault == null)
                {
                    error_message = $"Vault not found: Name='{vault_name}'";
                }
                else
                {
                    var token = connection.Send<PrimitiveType<string>>("POST", "server/authenticationtokens",
                        new { Username = username, Password = password, WindowsUser = windows_user, VaultGuid = vault.GUID });

                    // Clearing drops the username and password headers so the returned client
                    // authenticates by token alone.
                    connection.Headers.Clear();
                    connection.Headers["X-Authentication"] = token.Value;
                    client = connection;
                    return true;
                }
            }
            catch (WebException ex)
            {
                error_message = $"Could not reach the M-Files server: Url={service_uri} Error={ex.Message}";
            }
            catch (InvalidOperationException ex)
            {
                error_message = "M-Files login failed: " + ex.Message;
            }

            // Reached for a missing vault and for both caught failures; other exceptions pass to
            // the caller.
            context.LogDebugMessage(LogLevel.Error, error_message);
            return false;
        }
    }
}
