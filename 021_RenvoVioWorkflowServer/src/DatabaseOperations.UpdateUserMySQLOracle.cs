/*
 * Creates or updates a user and reconciles its password, domain and external credentials, with one
 * overload for a MySQL provider and one for an Oracle provider that follow the same steps. Before
 * any transaction it rejects a password or domain login already held by another user in the target
 * tenant. It then loads the existing user, copies the form's fields onto it and reads its stored
 * credentials. Inside one transaction it inserts the user or runs a lock-checked update, adds,
 * updates or deletes credentials to match the form, and commits. It then writes the user's Id and
 * new Lock back into the form.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Users;
using RenvoVio.WorkflowServer.OpenIddict;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.MySQL;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// Passing forceCreate as true skips loading by Id, so the user is always inserted, even
        /// when form.Id is set. The returned User carries the password, domain and kept external
        /// credentials that were attached to it along the way.
        /// </summary>
        private static async Task<User> UpdateUserAsync(MySQLProvider provider, UserEditModel form, bool forceCreate = false)
        {
            // The connection is disposed when the method exits, so every lookup and write below
            // shares it, whether the method returns or throws.
            await using var connection = provider.OpenConnection();
            WorkflowServerUserCredentialEntity? login;
            if (!string.IsNullOrEmpty(form.Login))
            {
                login = await provider.WorkflowServerUserCredential().GetCredentialByLoginAsync(connection, form.Login, form.TenantId, AuthTypes.Password).ConfigureAwait(false);
                // When form.Id is null (a new user), comparing it with a stored UserId is always
                // unequal, so any existing password login with this name in the tenant throws. A
                // user editing itself passes because the Ids match.
                if (login != null && form.Id != login.UserId)
                    throw new Exception($"Login {form.Login} already exists");
            }

            if (!string.IsNullOrEmpty(form.DomainLogin))
            {
                WorkflowServerUserCredentialEntity? domainLogin = await provider.WorkflowServerUserCredential().GetCredentialByLoginAsync(connection, form.DomainLogin, form.TenantId, AuthTypes.Domain).ConfigureAwait(false);
                // Same uniqueness rule as for the password login, but checked against credentials
                // of the domain type, so one name may exist once per type per tenant.
                if (domainLogin != null && form.Id != domainLogin.UserId)
                    throw new Exception($"Domain login {form.DomainLogin} already exists");
            }

            User? user = null;
            // Stays empty when creating, so every credential step below finds no stored match: it
            // either adds a new credential or deletes nothing.
            WorkflowServerUserCredentialEntity[] credentials = Array.Empty<WorkflowServerUserCredentialEntity>();

            Guid oldLock = default;
            if (form.Id.HasValue && !forceCreate)
            {
                user = await GetUserAsync(provider, form.Id.Value, false).ConfigureAwait(false);
                (user)?.AssertTenantId(form.OldTenantId);
                if (user == null)
                    throw new Exception($"User with Id {form.Id} not found");
                // If the form carries no Lock, the value just read is used, so only a write made
                // between that read and the update below is detected as a conflict.
                oldLock = form.Lock ?? user.Lock;
                // A fresh Lock is set on every update; the database update receives the old value
                // separately so it can match the row the caller last saw.
                user.Lock = Guid.NewGuid();
                user.Email = form.Email;
                user.Phone = form.Phone;
                user.IsLocked = form.IsLocked;
                user.Name = form.Name;
                user.Roles = form.Roles;
                user.ExternalId = form.ExternalId;
                user.Extensions = form.Extensions;
                user.TenantId = form.TenantId;

                // Credentials are read before the transaction starts; the later steps compare the
                // form against this snapshot instead of querying again.
                credentials = await provider.WorkflowServerUserCredential().GetCredentialsByUserIdAsync(connection, user.Id).ConfigureAwait(false);
            }

            // From here to the commit, every user and credential write uses this transaction, so a
            // throw partway through leaves none of them committed.
            var transaction = connection.BeginTransaction();
            try
            {
                if (user == null) //create
                {
                    user = await provider.WorkflowServerUser().CreateUserAsync(connection, form, transaction).ConfigureAwait(false);
                }
                else
                {
                    var result = await provider.WorkflowServerUser().UpdateUserAsync(connection, user, oldLock, transaction).ConfigureAwait(false);
                    // A result of 0 is treated as a concurrency conflict: for example, the caller
                    // sent Lock A but another save had already replaced it with Lock B. The
                    // transaction is rolled back and nothing is written.
                    if (result == 0)
                    {
                        transaction.Rollback();
                        throw new Exception($"Caught concurrency locking exception during the user update. User id: {user.Id} ");
                    }
                }

                if (!string.IsNullOrEmpty(form.Login))
                {
                    // Only the first stored password credential is considered; any further one of
                    // that type is left untouched.
                    login = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Password);
                    if (login != null)
                    {
                        bool needUpdate = false;

                        if (login.Login != form.Login)
                        {
                            login.Login = form.Login;
                            needUpdate = true;
                        }

                        if (login.TenantId != form.TenantId)
                        {
                            login.TenantId = form.TenantId;
                            needUpdate = true;
                        }

                        // An empty Password keeps the stored hash and salt. A non-empty one always
                        // gets a new salt, even if the password text is unchanged.
                        if (!string.IsNullOrEmpty(form.Password))
                        {
                            var salt = PasswordHelper.GenerateSalt();
                            login.PasswordSalt = salt;
                            login.PasswordHash = PasswordHelper.GeneratePasswordHash(form.Password, salt);
                            needUpdate = true;
                        }

                        // The credential row is written only when its login, tenant or password
                        // actually changed, but it is attached to the returned user either way.
                        if (needUpdate)
                        {
                            await provider.WorkflowServerUserCredential().UpdateAsync(connection, login, transaction).ConfigureAwait(false);
                        }

                        WorkflowServerUserCredentialEntity.AddCredential(user, login);
                    }
                    else
                    {
                        // With no stored password credential, a new one is added with a fresh Id,
                        // salt and hash, and the same transaction is passed through.
                        var salt = PasswordHelper.GenerateSalt();
                        await AddUserCredentialAsync(provider, connection, user, new Credential
                        {
                            AuthType = AuthTypes.Password,
                            Id = Guid.NewGuid(),
                            Login = form.Login,
                            PasswordSalt = salt,
                            PasswordHash = PasswordHelper.GeneratePasswordHash(form.Password, salt)
                        }, transaction).ConfigureAwait(false);
                    }
                }
                else if (form.DeleteLoginCredentials)
                {
                    // DeleteLoginCredentials is read only when Login is empty; otherwise the
                    // form's Login always wins and the password credential is kept or created.
                    var entity = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Password);
                    if(entity != null)
                        await provider.WorkflowServerUserCredential().DeleteAsync(connection, entity.Id, transaction).ConfigureAwait(false);
                }

                if (!string.IsNullOrEmpty(form.DomainLogin))
                {
                    login = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Domain);
                    if (login != null)
                    {
                        // Login and tenant are both overwritten whenever either differs, so moving
                        // a user to another tenant also moves its domain login.
                        if (login.Login != form.DomainLogin || login.TenantId != form.TenantId)
                        {
                            login.TenantId = form.TenantId;
                            login.Login = form.DomainLogin;
                            await provider.WorkflowServerUserCredential().UpdateAsync(connection, login, transaction).ConfigureAwait(false);
                        }
                        WorkflowServerUserCredentialEntity.AddCredential(user, login);
                    }
                    else
                    {
                        await AddUserCredentialAsync(provider, connection, user, new Credential
                        {
                            AuthType = AuthTypes.Domain,
                            Id = Guid.NewGuid(),
                            Login = form.DomainLogin
                        }, transaction).ConfigureAwait(false);
                    }
                }
                else
                {
                    // Unlike the password login, an empty DomainLogin needs no extra flag: any
                    // stored domain credential is deleted.
                    var entity = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Domain);
                    if (entity != null)
                        await provider.WorkflowServerUserCredential().DeleteAsync(connection, entity.Id, transaction).ConfigureAwait(false);
                }

                // External credentials are never added here; each stored one is kept (and attached
                // to the user) only if form.ExternalLogins lists its Id, otherwise it is deleted.
                foreach (var external in credentials.Where(x => x.AuthType == AuthTypes.External))
                {
                    if (!form.ExternalLogins.Any(x => x.Id == external.Id))
                    {
                        await provider.WorkflowServerUserCredential().DeleteAsync(connection, external.Id, transaction).ConfigureAwait(false);
                    }
                    else
                    {
                        WorkflowServerUserCredentialEntity.AddCredential(user, external);
                    }
                }

                // The form is updated only after the commit succeeds, so on any failure it keeps
                // the Id and Lock it came in with.
                transaction.Commit();
                form.Id = user.Id;
                form.Lock = user.Lock;
                return user;
            }
            finally
            {
                // Disposal runs on success and on every throw, including the concurrency and
                // duplicate-credential failures above.
                if (transaction != null)
                    await transaction.DisposeAsync();
            }
        }

        /// <summary>
        /// Same flow as the MySQL overload, with the Oracle provider's user and credential
        /// repositories; changes to one should be made to both.
        /// </summary>
        private static async Task<User> UpdateUserAsync(OracleProvider provider, UserEditModel form, bool forceCreate = false)
        {
            await using var connection = provider.OpenConnection();

            WorkflowServerUserCredentialEntity? login;
            // Duplicate logins are rejected before the user is loaded, so a new user with a taken
            // login fails without opening a transaction.
            if (!string.IsNullOrEmpty(form.Login))
            {
                login = await provider.WorkflowServerUserCredential().GetCredentialByLoginAsync(connection, form.Login, form.TenantId, AuthTypes.Password).ConfigureAwait(false);
                if (login != null && form.Id != login.UserId)
                    throw new Exception($"Login {form.Login} already exists");
            }

            if (!string.IsNullOrEmpty(form.DomainLogin))
            {
                WorkflowServerUserCredentialEntity? domainLogin = await provider.WorkflowServerUserCredential().GetCredentialByLoginAsync(connection, form.DomainLogin, form.TenantId, AuthTypes.Domain).ConfigureAwait(false);
                if (domainLogin != null && form.Id != domainLogin.UserId)
                    throw new Exception($"Domain login {form.DomainLogin} already exists");
            }

            User? user = null;
            WorkflowServerUserCredentialEntity[] credentials = Array.Empty<WorkflowServerUserCredentialEntity>();

            Guid oldLock = default;
            // With no Id, or with forceCreate, user stays null and the transaction below inserts a
            // new row from the form.
            if (form.Id.HasValue && !forceCreate)
            {
                user = await GetUserAsync(provider, form.Id.Value, false).ConfigureAwait(false);
                (user)?.AssertTenantId(form.OldTenantId);
                if (user == null)
                    throw new Exception($"User with Id {form.Id} not found");
                // The lock compared in the update comes from the form when present, else from the
                // row just read.
                oldLock = form.Lock ?? user.Lock;
                user.Lock = Guid.NewGuid();
                user.Email = form.Email;
                user.Phone = form.Phone;
                user.IsLocked = form.IsLocked;
                user.Name = form.Name;
                user.Roles = form.Roles;
                user.ExternalId = form.ExternalId;
                user.Extensions = form.Extensions;
                user.TenantId = form.TenantId;

                credentials = await provider.WorkflowServerUserCredential().GetCredentialsByUserIdAsync(connection, user.Id).ConfigureAwait(false);
            }

            // Everything below commits or fails together; the earlier reads are not part of this
            // transaction.
            var transaction = connection.BeginTransaction();
            try
            {
                if (user == null) //create
                {
                    user = await provider.WorkflowServerUser().CreateUserAsync(connection, form, transaction).ConfigureAwait(false);
                }
                else
                {
                    // 0 rows affected means the stored Lock no longer equals oldLock, so the
                    // update is abandoned and the caller must reload.
                    var result = await provider.WorkflowServerUser().UpdateUserAsync(connection, user, oldLock, transaction).ConfigureAwait(false);
                    if (result == 0)
                    {
                        transaction.Rollback();
                        throw new Exception($"Caught concurrency locking exception during the user update. User id: {user.Id} ");
                    }
                }

                // A non-empty Login either updates the first stored password credential or creates
                // one; the password is only re-hashed when the form supplies one.
                if (!string.IsNullOrEmpty(form.Login))
                {
                    login = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Password);
                    if (login != null)
                    {
                        bool needUpdate = false;

                        if (login.Login != form.Login)
                        {
                            login.Login = form.Login;
                            needUpdate = true;
                        }

                        if (login.TenantId != form.TenantId)
                        {
                            login.TenantId = form.TenantId;
                            needUpdate = true;
                        }

                        // A new salt per password change means two users with the same password
                        // still get different hashes.
                        if (!string.IsNullOrEmpty(form.Password))
                        {
                            var salt = PasswordHelper.GenerateSalt();
                            login.PasswordSalt = salt;
                            login.PasswordHash = PasswordHelper.GeneratePasswordHash(form.Password, salt);
                            needUpdate = true;
                        }

                        if (needUpdate)
                        {
                            await provider.WorkflowServerUserCredential().UpdateAsync(connection, login, transaction).ConfigureAwait(false);
                        }

                        WorkflowServerUserCredentialEntity.AddCredential(user, login);
                    }
                    else
                    {
                        var salt = PasswordHelper.GenerateSalt();
                        await AddUserCredentialAsync(provider, connection, user, new Credential
                        {
                            AuthType = AuthTypes.Password,
                            Id = Guid.NewGuid(),
                            Login = form.Login,
                            PasswordSalt = salt,
                            PasswordHash = PasswordHelper.GeneratePasswordHash(form.Password, salt)
                        }, transaction).ConfigureAwait(false);
                    }
                }
                else if (form.DeleteLoginCredentials)
                {
                    // Removes only the first stored password credential, and only when the form
                    // has no Login and asks for deletion.
                    var entity = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Password);
                    if (entity != null)
                        await provider.WorkflowServerUserCredential().DeleteAsync(connection, entity.Id, transaction).ConfigureAwait(false);
                }

                if (!string.IsNullOrEmpty(form.DomainLogin))
                {
                    login = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Domain);
                    if (login != null)
                    {
                        // Nothing is written when both the domain login and tenant already match,
                        // but the credential is still attached to the returned user.
                        if (login.Login != form.DomainLogin || login.TenantId != form.TenantId)
                        {
                            login.TenantId = form.TenantId;
                            login.Login = form.DomainLogin;
                            await provider.WorkflowServerUserCredential().UpdateAsync(connection, login, transaction).ConfigureAwait(false);
                        }
                        WorkflowServerUserCredentialEntity.AddCredential(user, login);
                    }
                    else
                    {
                        await AddUserCredentialAsync(provider, connection, user, new Credential
                        {
                            AuthType = AuthTypes.Domain,
                            Id = Guid.NewGuid(),
                            Login = form.DomainLogin
                        }, transaction).ConfigureAwait(false);
                    }
                }
                else
                {
                    // Clearing DomainLogin in the form always removes the stored domain
                    // credential.
                    var entity = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Domain);
                    if (entity != null)
                        await provider.WorkflowServerUserCredential().DeleteAsync(connection, entity.Id, transaction).ConfigureAwait(false);
                }

                // The match is by credential Id, not by login name, so an external login re-listed
                // under a new Id counts as removed.
                foreach (var external in credentials.Where(x => x.AuthType == AuthTypes.External))
                {
                    if (!form.ExternalLogins.Any(x => x.Id == external.Id))
                    {
                        await provider.WorkflowServerUserCredential().DeleteAsync(connection, external.Id, transaction).ConfigureAwait(false);
                    }
                    else
                    {
                        WorkflowServerUserCredentialEntity.AddCredential(user, external);
                    }
                }

                // Id and Lock are copied back after the commit so a follow-up edit carries the
                // current Lock and passes the concurrency check.
                transaction.Commit();
                form.Id = user.Id;
                form.Lock = user.Lock;
                return user;
            }
            finally
            {
                if (transaction != null)
                    await transaction.DisposeAsync();
            }
        }
    }
}
