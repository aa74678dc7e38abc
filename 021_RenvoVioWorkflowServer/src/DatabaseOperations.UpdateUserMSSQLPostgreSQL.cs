/*
 * Creates or updates a Workflow Server user and its login credentials, with one overload for SQL
 * Server and one for PostgreSQL that follow the same steps. Each overload opens one connection and
 * first rejects a password or domain login that another user already holds. For an existing user
 * it loads the user and its credentials outside any transaction, copies the form fields onto the
 * user and swaps in a fresh lock value. It then writes the user row and every credential insert,
 * update or delete in a single transaction. After the commit it copies the final id and lock value
 * back into the form.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.WorkflowServer.Model.MySQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using RenvoVio.WorkflowServer.Model.Users;
using RenvoVio.WorkflowServer.OpenIddict;
using RenvoVio.Workflow.Core.Model;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Data;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

namespace RenvoVio.WorkflowServer
{
    /// <summary>
    /// Operations for WorkflowServer.Users
    /// </summary>
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// Returns the saved user, whose credential list holds the credentials that were kept. When
        /// forceCreate is true, a form that carries an Id still goes down the create path, because
        /// no existing user or credentials are loaded.
        /// </summary>
        private static async Task<User> UpdateUserAsync(MSSQLProvider provider, UserEditModel form,
            bool forceCreate = false)
        {
            // The uniqueness checks, the user load and the transaction all share this connection,
            // which is disposed when the method returns.
            await using var connection = provider.OpenConnection();

            if (!string.IsNullOrEmpty(form.Login))
            {
                var credential = await provider.WorkflowServerUserCredential()
                    .GetCredentialByLoginAsync(connection, form.Login, form.TenantId, AuthTypes.Password)
                    .ConfigureAwait(false);
                // A match that belongs to the user being edited is allowed, so an unchanged login
                // can be saved again. When form.Id is null, any existing match throws, because a
                // null Guid? never equals a credential's UserId.
                if (credential != null && form.Id != credential.UserId)
                    throw new Exception("Login " + form.Login + " already exists");
            }

            if (!string.IsNullOrEmpty(form.DomainLogin))
            {
                var credential = await provider.WorkflowServerUserCredential()
                    .GetCredentialByLoginAsync(connection, form.DomainLogin, form.TenantId, AuthTypes.Domain)
                    .ConfigureAwait(false);
                if (credential != null && form.Id != credential.UserId)
                    throw new Exception("Domain login " + form.DomainLogin + " already exists");
            }

            // These stay null, empty and Guid.Empty on the create path. As a result, the
            // credential code below finds no existing credential to update or delete.
            User user = null;
            WorkflowServerUserCredentialEntity[] credentials = Array.Empty<WorkflowServerUserCredentialEntity>();
            var oldLock = Guid.Empty;

            if (form.Id != null && !forceCreate)
            {
                user = await GetUserAsync(provider, form.Id.Value, false).ConfigureAwait(false);
                // The tenant check runs against OldTenantId before TenantId is overwritten below,
                // so a user can be moved to a new tenant only if the caller names the current one.
                user?.AssertTenantId(form.OldTenantId);
                if (user == null)
                    throw new Exception($"User with Id {form.Id} not found");
                // The lock the caller last saw serves as the expected value, falling back to the
                // lock just read when the form carries none. For example, form.Lock = A with a
                // stored lock of B makes the update below affect no rows.
                oldLock = form.Lock ?? user.Lock;
                // The new lock is set before the write, so a successful update stores it and the
                // form receives it at the end.
                user.Lock = Guid.NewGuid();
                user.Email = form.Email;
                user.Phone = form.Phone;
                user.IsLocked = form.IsLocked;
                user.Name = form.Name;
                user.Roles = form.Roles;
                user.ExternalId = form.ExternalId;
                user.Extensions = form.Extensions;
                user.TenantId = form.TenantId;
                // The existing credentials are read once, before the transaction starts. Every
                // later decision to update, keep or delete a credential works on this snapshot.
                credentials = await provider.WorkflowServerUserCredential()
                    .GetCredentialsByUserIdAsync(connection, user.Id).ConfigureAwait(false);
            }

            // Every write from here to the commit either lands together or not at all.
            await using var transaction = connection.BeginTransaction();

            if (user == null)
            {
                user = await provider.WorkflowServerUser().CreateUserAsync(connection, form, transaction)
                    .ConfigureAwait(false);
            }
            else if (await provider.WorkflowServerUser()
                         .UpdateUserAsync(connection, user, oldLock, transaction).ConfigureAwait(false) == 0)
            {
                // A zero result from the update counts as a concurrency conflict. The transaction
                // is rolled back before any credential is touched.
                transaction.Rollback();
                throw new Exception(
                    $"Caught concurrency locking exception during the user update. User id: {user.Id} ");
            }

            // A non-empty Login means the user should have a password credential: the existing one
            // is updated, or a new one is created.
            if (!string.IsNullOrEmpty(form.Login))
            {
                var login = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Password);
                if (login != null)
                {
                    // The credential row is written only when its tenant, login name or password
                    // actually differs. An unchanged credential costs no database write.
                    bool loginChanged = false;

                    if (login.TenantId != form.TenantId)
                    {
                        login.TenantId = form.TenantId;
                        loginChanged = true;
                    }

                    if (login.Login != form.Login)
                    {
                        login.Login = form.Login;
                        loginChanged = true;
                    }

                    // An empty Password leaves the stored salt and hash as they are. A non-empty
                    // one gets a freshly generated salt, so the same password yields a new hash on
                    // every change.
                    if (!string.IsNullOrEmpty(form.Password))
                    {
                        var passwordSalt = PasswordHelper.GenerateSalt();
                        login.PasswordSalt = passwordSalt;
                        login.PasswordHash = PasswordHelper.GeneratePasswordHash(form.Password, passwordSalt);
                        loginChanged = true;
                    }

                    if (loginChanged)
                    {
                        await provider.WorkflowServerUserCredential()
                            .UpdateAsync(connection, login, transaction).ConfigureAwait(false);
                    }

                    // The kept credential is attached to the returned user whether or not it was
                    // rewritten.
                    WorkflowServerUserCredentialEntity.AddCredential(user, login);
                }
                else
                {
                    // When no password credential exists yet, a new credential with its own new Id
                    // is created from Login and Password.
                    var passwordSalt = PasswordHelper.GenerateSalt();
                    await AddUserCredentialAsync(provider, connection, user, new Credential
                    {
                        AuthType = AuthTypes.Password,
                        Id = Guid.NewGuid(),
                        Login = form.Login,
                        PasswordSalt = passwordSalt,
                        PasswordHash = PasswordHelper.GeneratePasswordHash(form.Password, passwordSalt)
                    }, transaction).ConfigureAwait(false);
                }
            }
            else if (form.DeleteLoginCredentials)
            {
                // An empty Login removes the password credential only when DeleteLoginCredentials
                // asks for it. Otherwise the existing credential is left in the database.
                var login = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Password);
                if (login != null)
                {
                    await provider.WorkflowServerUserCredential()
                        .DeleteAsync(connection, login.Id, transaction).ConfigureAwait(false);
                }
            }

            // Domain credentials carry no password, so only the login name and tenant are
            // compared.
            if (!string.IsNullOrEmpty(form.DomainLogin))
            {
                var login = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Domain);
                if (login != null)
                {
                    if (login.Login != form.DomainLogin || login.TenantId != form.TenantId)
                    {
                        login.TenantId = form.TenantId;
                        login.Login = form.DomainLogin;
                        await provider.WorkflowServerUserCredential()
                            .UpdateAsync(connection, login, transaction).ConfigureAwait(false);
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
                        }, transaction)
                        .ConfigureAwait(false);
                }
            }
            else
            {
                // Unlike the password credential, an empty DomainLogin always deletes any existing
                // domain credential.
                var login = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Domain);
                if (login != null)
                {
                    await provider.WorkflowServerUserCredential()
                        .DeleteAsync(connection, login.Id, transaction).ConfigureAwait(false);
                }
            }

            // External credentials are never created here. Each existing one is either kept, when
            // its Id appears in form.ExternalLogins, or deleted. An empty ExternalLogins therefore
            // removes them all.
            foreach (var external in credentials.Where(x => x.AuthType == AuthTypes.External))
            {
                if (form.ExternalLogins.Any(x => x.Id == external.Id))
                    WorkflowServerUserCredentialEntity.AddCredential(user, external);
                else
                    await provider.WorkflowServerUserCredential()
                        .DeleteAsync(connection, external.Id, transaction)
                        .ConfigureAwait(false);
            }

            // Nothing reaches the database until this point. An exception thrown earlier leaves
            // the transaction uncommitted.
            transaction.Commit();

            // These are written back only after the commit, so a failed call leaves the form's Id
            // and Lock as they were.
            form.Id = user.Id;
            form.Lock = user.Lock;

            return user;
        }

        /// <summary>
        /// Follows the same sequence as the SQL Server overload, with PostgreSQL provider calls on
        /// a PostgreSQL connection.
        /// </summary>
        private static async Task<User> UpdateUserAsync(PostgreSQLProvider provider, UserEditModel form,
            bool forceCreate = false)
        {
            // The duplicate-login checks, the user read and the credential read all run on this
            // connection before the transaction begins.
            await using var connection = provider.OpenConnection();

            if (!string.IsNullOrEmpty(form.Login))
            {
                var credential = await provider.WorkflowServerUserCredential()
                    .GetCredentialByLoginAsync(connection, form.Login, form.TenantId, AuthTypes.Password)
                    .ConfigureAwait(false);
                // A login already held by this same user passes. A login held by any other user,
                // or any existing login when no Id is given, throws before anything is written.
                if (credential != null && form.Id != credential.UserId)
                    throw new Exception("Login " + form.Login + " already exists");
            }

            if (!string.IsNullOrEmpty(form.DomainLogin))
            {
                var credential = await provider.WorkflowServerUserCredential()
                    .GetCredentialByLoginAsync(connection, form.DomainLogin, form.TenantId, AuthTypes.Domain)
                    .ConfigureAwait(false);
                if (credential != null && form.Id != credential.UserId)
                    throw new Exception("Domain login " + form.DomainLogin + " already exists");
            }

            User user = null;
            WorkflowServerUserCredentialEntity[] credentials = Array.Empty<WorkflowServerUserCredentialEntity>();
            var oldLock = Guid.Empty;

            // Skipping this block, because Id is null or forceCreate is set, sends the method to
            // CreateUserAsync with an empty credential snapshot.
            if (form.Id != null && !forceCreate)
            {
                user = await GetUserAsync(provider, form.Id.Value, false).ConfigureAwait(false);
                user?.AssertTenantId(form.OldTenantId);
                if (user == null)
                    throw new Exception($"User with Id {form.Id} not found");
                // The update uses oldLock as the expected value. A form without a lock falls back
                // to the value just read, so it can only collide with writes that happen between
                // this read and the update.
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
                credentials = await provider.WorkflowServerUserCredential()
                    .GetCredentialsByUserIdAsync(connection, user.Id).ConfigureAwait(false);
            }

            // The user write and all credential changes below share this transaction.
            await using var transaction = connection.BeginTransaction();

            if (user == null)
            {
                user = await provider.WorkflowServerUser().CreateUserAsync(connection, form, transaction)
                    .ConfigureAwait(false);
            }
            else if (await provider.WorkflowServerUser()
                         .UpdateUserAsync(connection, user, oldLock, transaction).ConfigureAwait(false) == 0)
            {
                // When no row matches the expected lock, the transaction is rolled back and the
                // update fails without changing any credential.
                transaction.Rollback();
                throw new Exception(
                    $"Caught concurrency locking exception during the user update. User id: {user.Id} ");
            }

            // An existing password credential is adjusted in place. Otherwise a new one is
            // inserted.
            if (!string.IsNullOrEmpty(form.Login))
            {
                var login = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Password);
                if (login != null)
                {
                    bool loginChanged = false;

                    if (login.TenantId != form.TenantId)
                    {
                        login.TenantId = form.TenantId;
                        loginChanged = true;
                    }

                    if (login.Login != form.Login)
                    {
                        login.Login = form.Login;
                        loginChanged = true;
                    }

                    // A new salt is generated for each password change, and the hash is computed
                    // from it.
                    if (!string.IsNullOrEmpty(form.Password))
                    {
                        var passwordSalt = PasswordHelper.GenerateSalt();
                        login.PasswordSalt = passwordSalt;
                        login.PasswordHash = PasswordHelper.GeneratePasswordHash(form.Password, passwordSalt);
                        loginChanged = true;
                    }

                    if (loginChanged)
                    {
                        await provider.WorkflowServerUserCredential()
                            .UpdateAsync(connection, login, transaction).ConfigureAwait(false);
                    }

                    WorkflowServerUserCredentialEntity.AddCredential(user, login);
                }
                else
                {
                    // Creating a password credential hashes form.Password with a new salt, under a
                    // new credential Id.
                    var passwordSalt = PasswordHelper.GenerateSalt();
                    await AddUserCredentialAsync(provider, connection, user, new Credential
                    {
                        AuthType = AuthTypes.Password,
                        Id = Guid.NewGuid(),
                        Login = form.Login,
                        PasswordSalt = passwordSalt,
                        PasswordHash = PasswordHelper.GeneratePasswordHash(form.Password, passwordSalt)
                    }, transaction).ConfigureAwait(false);
                }
            }
            else if (form.DeleteLoginCredentials)
            {
                // The password credential is removed only when Login is empty and the form
                // explicitly sets DeleteLoginCredentials.
                var login = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Password);
                if (login != null)
                {
                    await provider.WorkflowServerUserCredential()
                        .DeleteAsync(connection, login.Id, transaction).ConfigureAwait(false);
                }
            }

            if (!string.IsNullOrEmpty(form.DomainLogin))
            {
                var login = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Domain);
                if (login != null)
                {
                    // The domain credential is rewritten only when its login name or tenant
                    // differs from the form.
                    if (login.Login != form.DomainLogin || login.TenantId != form.TenantId)
                    {
                        login.TenantId = form.TenantId;
                        login.Login = form.DomainLogin;
                        await provider.WorkflowServerUserCredential()
                            .UpdateAsync(connection, login, transaction).ConfigureAwait(false);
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
                        }, transaction)
                        .ConfigureAwait(false);
                }
            }
            else
            {
                // With no DomainLogin in the form, any domain credential found in the snapshot is
                // deleted.
                var login = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Domain);
                if (login != null)
                {
                    await provider.WorkflowServerUserCredential()
                        .DeleteAsync(connection, login.Id, transaction).ConfigureAwait(false);
                }
            }

            // Each external credential whose Id is missing from form.ExternalLogins is deleted.
            // Those that are listed are attached to the returned user.
            foreach (var external in credentials.Where(x => x.AuthType == AuthTypes.External))
            {
                if (form.ExternalLogins.Any(x => x.Id == external.Id))
                    WorkflowServerUserCredentialEntity.AddCredential(user, external);
                else
                    await provider.WorkflowServerUserCredential()
                        .DeleteAsync(connection, external.Id, transaction)
                        .ConfigureAwait(false);
            }

            // All user and credential writes become visible together at this commit.
            transaction.Commit();

            // The caller's form now holds the id of a newly created user and the new lock, ready
            // for the next optimistic update.
            form.Id = user.Id;
            form.Lock = user.Lock;

            return user;
        }
    }
}
