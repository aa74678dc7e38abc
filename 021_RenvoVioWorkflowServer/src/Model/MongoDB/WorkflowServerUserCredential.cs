/*
 * Stores one way a user signs in as a MongoDB document and copies credentials onto the User and
 * UserEditModel shapes. AddCredential appends one Credential, optionally without the password hash
 * and salt. AddCredentials spreads a set of credentials over the edit model's login fields by
 * authentication type.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.WorkflowServer.Model.Users;
using RenvoVio.WorkflowServer.OpenIddict;

namespace RenvoVio.WorkflowServer.Model.MongoDB;

public class WorkflowServerUserCredential : DynamicEntity
{
    public const string CollectionName = "WorkflowServerUserCredential";
    public Guid Id { get; set; }
    
    public Guid UserId { get; set; }
    public string Login { get; set; }
    public AuthTypes AuthType { get; set; }
    public string PasswordSalt { get; set; }
    public string PasswordHash { get; set; }
    public string ExternalProviderName { get; set; }
    public string TenantId { get; set; }

    /// <summary>
    /// With ignoreSensitiveData true, the hash and salt are left null. user.Credentials must
    /// already exist, and TenantId and UserId are not copied.
    /// </summary>
    public static void AddCredential(User user, WorkflowServerUserCredential credential, bool ignoreSensitiveData = false)
    {
        user.Credentials.Add(new Credential
        {
            AuthType = credential.AuthType,
            Id = credential.Id,
            ExternalProviderName = credential.ExternalProviderName,
            Login = credential.Login,
            PasswordHash = ignoreSensitiveData ? null : credential.PasswordHash,
            PasswordSalt = ignoreSensitiveData ? null : credential.PasswordSalt
        });
    }
    
    public static void AddCredentials(UserEditModel user, IEnumerable<WorkflowServerUserCredential> credentials)
    {
        foreach (var t in credentials)
        {
            // Password and Domain each set a single field, so a later credential of the same type
            // overwrites an earlier one. External credentials accumulate, and any other AuthTypes
            // value is skipped.
            switch (t.AuthType)
            {
                case AuthTypes.Password:
                    user.Login = t.Login;
                    break;
                case AuthTypes.External:
                    user.ExternalLogins.Add(new ExternalLogin
                    {
                        Id = t.Id,
                        ExternalId = t.Login,
                        Name = t.ExternalProviderName
                    });
                    break;
                case AuthTypes.Domain:
                    user.DomainLogin = t.Login;
                    break;
            }
        }
    }
}
