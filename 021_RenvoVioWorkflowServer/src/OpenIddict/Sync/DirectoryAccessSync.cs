/*
 * Imports users from a directory service into the server's user store and keeps the directory
 * connection settings. The constructor loads the stored settings, merges them with the defaults
 * and decrypts the password. UpdateSettingsAsync and ResetSettingsAsync change both the cached and
 * the stored settings. ImportAsync reads directory users with a copy of the cached settings,
 * matches them to stored users by external id, collects creations, updates and locks in a
 * UserSync, and writes them with a single SyncUsersAsync call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.OpenIddict.IdentityDataProvider;
using User = RenvoVio.WorkflowServer.Model.User;

namespace RenvoVio.WorkflowServer.OpenIddict.Sync
{
    public class DirectoryAccessSync
    {
        /// <summary>
        /// Static, so one lock guards settings access across every instance, although each instance
        /// has its own _settings.
        /// </summary>
        private static readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        public static string SettingsName { get; set; } = "WFSLDAP";

        /// <summary>
        /// Readers get a clone taken under the read lock, so they work on their own object; a null
        /// cache stays null.
        /// </summary>
        public LDAPConf Settings
        {
            get
            {
                _lock.EnterReadLock();
                try
                {
                    return _settings?.Clone();
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }
            private set
            {
                _lock.EnterWriteLock();
                try
                {
                    _settings = value;
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        private readonly WorkflowRuntime _workflowRuntime;
        private readonly LDAPConf _defaultLdapConfig;

        /// <summary>
        /// Static and overwritten by each constructor; GetParamsAsync reads it, so an instance must
        /// have been built first.
        /// </summary>
        private static string _salt;
        private LDAPConf _settings;

        public DirectoryAccessSync(WorkflowServerRuntime workflowServerRuntime)
        {
            _workflowRuntime = workflowServerRuntime.WorkflowRuntime;
            _defaultLdapConfig = workflowServerRuntime.ServerSettings.DefaultLDAPConfig;
            _salt = workflowServerRuntime.ServerSettings.Salt;

            // Blocks on the asynchronous load, since a constructor cannot await.
            var globalParameter = _workflowRuntime.PersistenceProvider.LoadGlobalParameterAsync<LDAPConf>("LDAPConf", SettingsName).Result;
            // Merges the stored parameter, the server's DefaultLDAPConfig and LDAPConf.Default()
            // in that order, starting from an empty object.
            var settings = new LDAPConf().Merge(globalParameter).Merge(_defaultLdapConfig).Merge(LDAPConf.Default());
            try
            {
                // A non-empty Pwd is kept; otherwise PwdEncrypted is decrypted with the salt. A
                // failed decryption is logged, and the settings are still cached with Pwd
                // unchanged.
                settings.Pwd = string.IsNullOrEmpty(settings.Pwd) ? Cryptography.DecryptAsync(settings.PwdEncrypted, _salt).Result : settings.Pwd;
            }
            catch (Exception ex)
            {
                workflowServerRuntime.LogException(ex);
            }

            Settings = settings;
        }

        /// <summary>
        /// Falls back to defaultConfig when nothing is stored, and in that case the decrypted
        /// password is written into the fallback object itself. Decryption errors are logged as a
        /// message only.
        /// </summary>
        public static async Task<LDAPConf> GetParamsAsync(WorkflowRuntime workflowRuntime,
            LDAPConf defaultConfig)
        {
            var parameter = await workflowRuntime.PersistenceProvider.LoadGlobalParameterAsync<LDAPConf>("LDAPConf", SettingsName).ConfigureAwait(false) ?? defaultConfig;
            try
            {
                parameter.Pwd = string.IsNullOrEmpty(parameter.Pwd) ? Cryptography.DecryptAsync(parameter.PwdEncrypted, _salt).Result : parameter.Pwd;
            }
            catch (Exception ex)
            {
                workflowRuntime.LogError(ex.Message);
            }

            return parameter ?? defaultConfig;
        }

        /// <summary>
        /// Rethrows any failure with "User import error: " before the original message, keeping the
        /// original as InnerException.
        /// </summary>
        public async Task<ImportDirectoryAccessResult> ImportAsync()
        {
            try
            {
                return new ImportDirectoryAccessResult
                {
                    UserResult = await ImportUsersAsync().ConfigureAwait(false)
                };
            }
            catch (Exception ex)
            {
                throw new Exception("User import error: " + ex.Message, ex);
            }
        }

        public async Task UpdateSettingsAsync(LDAPConf settings)
        {
            // The cache gets a clone that still holds the plain Pwd. The caller's object is then
            // changed in place to carry only PwdEncrypted, and that object is what gets stored.
            Settings = settings.Clone();
            settings.PwdEncrypted = await Cryptography.EncryptAsync(settings.Pwd, _salt);
            settings.Pwd = string.Empty;
            await _workflowRuntime.PersistenceProvider.SaveGlobalParameterAsync<LDAPConf>("LDAPConf", SettingsName, settings).ConfigureAwait(false);
        }

        /// <summary>
        /// Caches DefaultLDAPConfig as it is, without the merge or password decryption the
        /// constructor does, and deletes the stored parameter.
        /// </summary>
        public async Task ResetSettingsAsync()
        {
            Settings = _defaultLdapConfig;
            await _workflowRuntime.PersistenceProvider.DeleteGlobalParametersAsync("LDAPConf", SettingsName).ConfigureAwait(false);
        }

        /// <summary>
        /// Each directory user falls into one of three cases. If its login is already a Domain
        /// credential of a local user (empty ExternalId), it is reported as a duplicate and
        /// skipped. If a stored user's ExternalId matches its Uid, that user is refreshed.
        /// Otherwise a new user is created. Directory users absent from this result are then
        /// locked.
        /// </summary>
        private async Task<ImportDirectoryAccessUserResult> ImportUsersAsync()
        {
            var result = new ImportDirectoryAccessUserResult();
            var userSync = new UserSync();
            var ldapReader = new LdapDataProvider(Settings);
            var ldapUsers = ldapReader.GetUsers();
            // Every non-duplicate raises Added or Updated, so 10 returned with 2 duplicates gives
            // Added plus Updated equal to 8.
            result.Returned = ldapUsers.Count();
            var users = await DatabaseOperations.GetAllUsersAsync(_workflowRuntime).ConfigureAwait(false);
            foreach (var lu in ldapUsers)
            {
                if (users.FirstOrDefault(u => u.Credentials.Any(c => c.AuthType == AuthTypes.Domain && c.Login == lu.Login) && string.IsNullOrWhiteSpace(u.ExternalId)) != null)
                {
                    result.DuplicateCredentials.Add(lu.Login);
                    continue;
                }

                var u = users.FirstOrDefault(x => x.ExternalId == lu.Uid);
                if (u != null)
                {
                    var updated = false;
                    if (u.Name != lu.Name || u.Email != lu.Email)
                    {
                        u.Name = lu.Name;
                        u.Email = lu.Email;
                        updated = true;
                    }

                    // Groups only add roles and never remove any: roles [a, b] with groups [b, c]
                    // become [a, b, c].
                    var newRoles = lu.Groups.Where(g => u.Roles.All(r => r != g));
                    if (newRoles.Count() > 0)
                    {
                        u.Roles.AddRange(newRoles);
                        updated = true;
                    }

                    // A matched user must have a Domain credential, since First throws otherwise.
                    // A changed login is queued as a credential update, separate from the user
                    // update.
                    var c = u.Credentials.First(c => c.AuthType == AuthTypes.Domain);
                    if (c.Login != lu.Login)
                    {
                        c.Login = lu.Login;
                        userSync.CredentialsToUpdate.Add(c);
                    }

                    if (updated)
                    {
                        userSync.UsersToUpdate.Add(u);
                    }

                    // Counts every matched user, whether or not anything changed.
                    result.Updated++;
                }
                else
                {
                    u = new User
                    {
                        Id = Guid.NewGuid(),
                        ExternalId = lu.Uid,
                        Email = lu.Email,
                        Name = lu.Name,
                        Roles = lu.Groups.ToList(),
                        Lock = Guid.NewGuid()
                    };

                    u.Credentials.Add(new Credential { AuthType = AuthTypes.Domain, Login = lu.Login, Id = Guid.NewGuid() });
                    userSync.UsersToCreate.Add(u);
                    result.Added++;
                }
            }

            // Only users from the directory (non-empty ExternalId) that are not yet locked can be
            // locked here. A locked user who reappears in the directory is not unlocked.
            var locked = users.Where(u => !string.IsNullOrWhiteSpace(u.ExternalId) && !u.IsLocked && !ldapUsers.Any(lu => lu.Uid == u.ExternalId));
            result.Locked = locked.Count();
            foreach (var u in locked)
            {
                u.IsLocked = true;
                userSync.UsersToUpdate.Add(u);
            }

            await DatabaseOperations.SyncUsersAsync(_workflowRuntime, userSync).ConfigureAwait(false);

            return result;
        }

        public class LdapConfigurationException : Exception
        {
            public LDAPConf Configuration { get; }

            /// <summary>
            /// Errors ["Host missing", "Port missing"] give the message "Config.json is invalid:
            /// Host missing, Port missing."
            /// </summary>
            public LdapConfigurationException(string[] errors, LDAPConf config)
                : base("Config.json is invalid: " + string.Join(", ", errors) + ".")
            {
                Configuration = config;
            }
        }
    }
}
