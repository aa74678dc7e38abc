/*
 * Database entity for one login credential of a user. GetValue and SetValue map column names to
 * properties. Static helpers copy credential fields into a User's Credentials list, into a
 * standalone Credential, or into the edit model, where each auth type fills a different field.
 * Equality and hashing cover every column.
 */
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.WorkflowServer.Model.Users;
using RenvoVio.WorkflowServer.OpenIddict;

namespace RenvoVio.WorkflowServer.Model.Entity;

public class WorkflowServerUserCredentialEntity : IEntity
{
    public Guid Id { get; set; }

    public Guid UserId { get; set; }

    public string? Login { get; set; }

    public AuthTypes AuthType { get; set; }

    public string? PasswordSalt { get; set; }

    public string? PasswordHash { get; set; }

    public string? ExternalProviderName { get; set; }

    public string? TenantId { get; set; }

    /// <summary>
    /// Unknown column names throw ColumnIsNotExistsException; AuthType is returned as its byte
    /// value rather than the enum.
    /// </summary>
    public object GetValue(string key)
    {
        return key switch
        {
            "Id" => Id,
            "UserId" => UserId,
            "Login" => Login,
            "AuthType" => (byte)AuthType,
            "PasswordSalt" => PasswordSalt,
            "PasswordHash" => PasswordHash,
            "TenantId" => TenantId,
            "ExternalProviderName" => ExternalProviderName,
            _ => throw new ColumnIsNotExistsException(key)
        };
    }

    public void SetValue(string key, object value)
    {
        switch (key)
        {
            case "Id":
                Id = DataModelUtils.GetGuid(value);

                break;
            case "UserId":
                UserId = DataModelUtils.GetGuid(value);

                break;
            case "TenantId":
                // A value that is not a string, such as a database null, becomes null through the
                // as cast.
                TenantId = value as string;

                break;
            case "Login":
                Login = value as string;

                break;
            case "AuthType":
                // Convert.ToByte accepts any numeric column type, so a short 2 becomes byte 2 and
                // then the matching AuthTypes value; values outside 0–255 throw OverflowException.
                AuthType = (AuthTypes)Convert.ToByte(value);

                break;
            case "PasswordSalt":
                PasswordSalt = value as string;

                break;
            case "PasswordHash":
                PasswordHash = value as string;

                break;
            case "ExternalProviderName":
                ExternalProviderName = value as string;

                break;

            default:
                throw new ColumnIsNotExistsException(key);
        }
    }

    /// <summary>
    /// TenantId and UserId are not copied into the Credential.
    /// </summary>
    public static void AddCredential(User user, WorkflowServerUserCredentialEntity credential)
    {
        user.Credentials.Add(new Credential
        {
            AuthType = credential.AuthType,
            Id = credential.Id,
            ExternalProviderName = credential.ExternalProviderName,
            Login = credential.Login,
            PasswordHash = credential.PasswordHash,
            PasswordSalt = credential.PasswordSalt
        });
    }

    /// <summary>
    /// The same field copy as AddCredential, without a user.
    /// </summary>
    public static Credential GetModel(WorkflowServerUserCredentialEntity credential)
    {
        return new Credential
        {
            AuthType = credential.AuthType,
            Id = credential.Id,
            ExternalProviderName = credential.ExternalProviderName,
            Login = credential.Login,
            PasswordHash = credential.PasswordHash,
            PasswordSalt = credential.PasswordSalt
        };
    }

    /// <summary>
    /// Credentials are applied in order. Password and Domain entries overwrite Login and
    /// DomainLogin, so with two Password credentials the last one wins. Each External entry appends
    /// an ExternalLogin whose ExternalId is the stored Login.
    /// </summary>
    public static void AddCredentials(UserEditModel user, IEnumerable<WorkflowServerUserCredentialEntity> credentials)
    {
        foreach (var credential in credentials)
        {
            switch (credential.AuthType)
            {
                case AuthTypes.Password:
                    user.Login = credential.Login;

                    break;
                case AuthTypes.External:
                    user.ExternalLogins.Add(new ExternalLogin
                    {
                        Id = credential.Id,
                        ExternalId = credential.Login,
                        Name = credential.ExternalProviderName
                    });

                    break;
                case AuthTypes.Domain:
                    user.DomainLogin = credential.Login;

                    break;

                // Any other auth type is ignored.
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Compares every column, so two records with the same Id but a different PasswordHash are not
    /// equal.
    /// </summary>
    private bool Equals(WorkflowServerUserCredentialEntity other)
    {
        return Id.Equals(other.Id) && UserId.Equals(other.UserId) && Login == other.Login && AuthType == other.AuthType &&
               PasswordSalt == other.PasswordSalt && PasswordHash == other.PasswordHash &&
               ExternalProviderName == other.ExternalProviderName && TenantId == other.TenantId;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // Requires the exact runtime type, so an instance of a derived type never equals a base
        // one.
        return obj.GetType() == this.GetType() && Equals((WorkflowServerUserCredentialEntity)obj);
    }

    /// <summary>
    /// Hashes the same eight fields Equals compares, so equal entities get equal hash codes.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, UserId, Login, AuthType, PasswordSalt, PasswordHash, ExternalProviderName, TenantId);
}
