/*
 * Keeps the active LDAP settings for the server and imports directory users into the workflow
 * database. At construction the settings are built from the stored global parameter, then the
 * server's default LDAP config, then LDAPConf.Default, in that priority order, and the password is
 * decrypted with the server salt. UpdateSettingsAsync and ResetSettingsAsync replace the settings
 * and then save or delete the stored parameter. ImportAsync reads directory users through
 * LdapDataProvider, matches them to existing users by ExternalId, gathers creations, updates and
 * locks in a UserSync, and applies them all in one DatabaseOperations.SyncUsersAsync call.
 */
using RenvoVio.WorkflowServer.Identity.IdentityDataProvider;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.WorkflowServer.Model;

namespace RenvoVio.WorkflowServer.Identity.Sync
{
    public class DirectoryAccessSync
    {
        public class LdapConfigurationException : Exception
        {
            public IdentityDataProvider.LDAPConf Configuration { get; }

            /// <summary>
            /// The message joins all errors with commas, and the offending configuration is kept
            /// for the catcher.
            /// </summary>
            public LdapConfigurationException(string[] errors, IdentityDataProvider.LDAPConf config) : base(
                $"Config.json is invalid: {string.Join(", ", errors)}.")
            {
                Configuration = config;
            }
        }

        private readonly RenvoVio.Workflow.Core.Runtime.WorkflowRuntime _workflowRuntime;
        private readonly IdentityDataProvider.LDAPConf _defaultLdapConfig;

        /// <summary>
        /// Static and overwritten by every constructor call. The static GetParamsAsync reads it, so
        /// it is null until an instance has been constructed.
        /// </summary>
        private static string _salt;
        public static string SettingsName { get; set; } = "WFSLDAP";
        
        /// <summary>
        /// The getter returns a clone, so callers can edit the result without changing the held
        /// settings. The clone is shallow, though, so AttributeMapping is still shared. The lock is
        /// static while _settings is per instance.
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
        
        private LDAPConf _settings;

        public DirectoryAccessSync(WorkflowServerRuntime workflowServerRuntime)
        {
            _workflowRuntime = workflowServerRuntime.WorkflowRuntime;
            _defaultLdapConfig = workflowServerRuntime.ServerSettings.DefaultLDAPConfig;
            _salt = workflowServerRuntime.ServerSettings.Salt;
            // Waits synchronously for the stored parameter, which is null when none has been
            // saved.
            var ldapGlobalParameterConfiguration = _workflowRuntime.PersistenceProvider.LoadGlobalParameterAsync<LDAPConf>("LDAPConf", SettingsName).Result;

            // For example, a stored Host "a" wins over a server default Host "b". An empty stored
            // Filter falls through to the server default and then to the inetOrgPerson filter.
            var importConfiguration = new LDAPConf()
                .Merge(ldapGlobalParameterConfiguration)
                .Merge(_defaultLdapConfig)
                .Merge(RenvoVio.WorkflowServer.Identity.IdentityDataProvider.LDAPConf.Default());
            try{
                // A plain Pwd is kept as is. Otherwise the password is decrypted from
                // PwdEncrypted. A failure here is logged and construction goes on with Pwd
                // unchanged.
                importConfiguration.Pwd = string.IsNullOrEmpty(importConfiguration.Pwd) ? 
                        Cryptography.DecryptAsync(importConfiguration.PwdEncrypted, _salt).Result : importConfiguration.Pwd;
            }catch(Exception ex) {
                workflowServerRuntime.LogException(ex);
            }

            Settings = importConfiguration;
        }

        /// <summary>
        /// Unlike the constructor, this does no merging: it uses the stored config, or the given
        /// default when none is stored, as a whole. The password is decrypted in place, which
        /// alters the object that was passed in when the default is used.
        /// </summary>
        public static async Task<LDAPConf> GetParamsAsync(RenvoVio.Workflow.Core.Runtime.WorkflowRuntime workflowRuntime, IdentityDataProvider.LDAPConf defaultConfig)
        {
            var loaded = await workflowRuntime.PersistenceProvider.LoadGlobalParameterAsync<LDAPConf>("LDAPConf", SettingsName)
                .ConfigureAwait(false);
            
            var importConfiguration = loaded ?? defaultConfig;
            try{
                importConfiguration.Pwd = string.IsNullOrEmpty(importConfiguration.Pwd) ? 
                        Cryptography.DecryptAsync(importConfiguration.PwdEncrypted, _salt).Result : importConfiguration.Pwd;
            }catch(Exception ex) {
                workflowRuntime.LogError(ex.Message);
            }

            return importConfiguration ?? defaultConfig;
        }
        
        public async Task<ImportDirectoryAccessResult> ImportAsync()
        {
            try
            {
                return new ImportDirectoryAccessResult()
                {
                    UserResult = await ImportUsersAsync().ConfigureAwait(false),
                };
            }
            catch (Exception ex)
            {
                // Any failure is rethrown with a prefixed message, and the original is kept as the
                // inner exception.
                throw new Exception($"User import error: {ex.Message}", ex);
            }
        }

        public async Task UpdateSettingsAsync(LDAPConf settings)
        {
            // The clone is stored first so that the in-memory settings keep the plain password.
            // The argument object is then changed to hold only the encrypted password before it is
            // saved.
            Settings = settings.Clone();

            settings.PwdEncrypted = await Cryptography.EncryptAsync(settings.Pwd, _salt);
            settings.Pwd = string.Empty;

            await _workflowRuntime.PersistenceProvider.SaveGlobalParameterAsync("LDAPConf", SettingsName, settings)
                .ConfigureAwait(false);
        }

        public async Task ResetSettingsAsync()
        {
            // The server default object is used directly, without merging with LDAPConf.Default
            // and without decrypting.
            Settings = _defaultLdapConfig;

            await _workflowRuntime.PersistenceProvider
                .DeleteGlobalParametersAsync("LDAPConf", SettingsName).ConfigureAwait(false);
        }

        private async Task<ImportDirectoryAccessUserResult> ImportUsersAsync()
        {
            var result = new ImportDirectoryAccessUserResult();
            var userSync = new UserSync();
            
            var provider = new LdapDataProvider(Settings);
            var ldapUsers = provider.GetUsers();
            // Returned counts every user the directory sent.
            result.Returned = ldapUsers.Count();

            var users = await DatabaseOperations.GetAllUsersAsync(_workflowRuntime).ConfigureAwait(false);

            foreach (var lu in ldapUsers)
            {
                // A directory login already held as a Domain credential by a local user with no
                // ExternalId is reported as a duplicate and skipped, not linked to that user.
                if (users.FirstOrDefault(u => u.Credentials.Any(c => c.AuthType == AuthTypes.Domain && c.Login == lu.Login) && string.IsNullOrWhiteSpace(u.ExternalId)) != null)
                {
                    result.DuplicateCredentials.Add(lu.Login);
                    continue;
                }
                
                var user = users.FirstOrDefault(u => u.ExternalId == lu.Uid);

                if (user != null)
                {
                    var changed = false;
                    if (user.Name != lu.Name || user.Email != lu.Email)
                    {
                        user.Name = lu.Name;
                        user.Email = lu.Email;
                        changed = true;
                    }

                    // Roles are only ever added, never removed. For example, roles [A] with groups
                    // [A, B] adds B.
                    var rolesToAdd = lu.Groups.Where(g => user.Roles.All(r => r != g));
                    if (rolesToAdd.Count() > 0)
                    {
                        user.Roles.AddRange(rolesToAdd);
                        changed = true;
                    }

                    // Every matched user must have a Domain credential, because First throws
                    // otherwise. A login change is recorded as a credential update apart from the
                    // user update.
                    var credential = user.Credentials.First(c => c.AuthType == AuthTypes.Domain);
                    if (credential.Login != lu.Login)
                    {
                        credential.Login = lu.Login;
                        userSync.CredentialsToUpdate.Add(credential);
                    }

                    if (changed)
                        userSync.UsersToUpdate.Add(user);
                        
                    // Counts every matched user, even when nothing changed.
                    result.Updated += 1;
                    continue;
                }

                // A new user gets fresh Id and Lock Guids and exactly one Domain credential.
                user = new User()
                {
                    Id = Guid.NewGuid(),
                    ExternalId = lu.Uid,
                    Email = lu.Email,
                    Name = lu.Name,
                    Roles = lu.Groups.ToList(),
                    Lock = Guid.NewGuid()
                };

                user.Credentials.Add(new Credential()
                {
                    AuthType = AuthTypes.Domain,
                    Login = lu.Login,
                    Id = Guid.NewGuid()
                });

                userSync.UsersToCreate.Add(user);
                
                result.Added += 1;
            }
            
            // Users linked to the directory whose Uid is no longer returned get locked. Users who
            // are already locked are skipped, and this import never unlocks anyone.
            var toLock = users.Where(u =>
                !string.IsNullOrWhiteSpace(u.ExternalId) 
                && !u.IsLocked 
                && ldapUsers.All(lu => lu.Uid != u.ExternalId));

            // Count runs the lazy query before any user is locked, and the loop below runs it
            // again.
            result.Locked = toLock.Count();

            foreach (var user in toLock)
            {
                user.IsLocked = true;
                userSync.UsersToUpdate.Add(user);
            }

            await DatabaseOperations.SyncUsersAsync(_workflowRuntime, userSync).ConfigureAwait(false);

            return result;
        }

        private static readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
    }
}
