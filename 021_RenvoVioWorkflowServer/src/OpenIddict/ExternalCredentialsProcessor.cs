/*
 * Turns an external provider's claims into a local user and links the external login to that user.
 * Claims are first renamed to OpenIddict's short claim types, and a display name is derived when
 * none arrives. A verified email is used to look up an existing user in the tenant. Otherwise a
 * user is written through UpdateUserAsync from the name, email and phone. A new external
 * credential for the provider and login id is then added to whichever user resulted.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Users;
using RenvoVio.WorkflowServer.Persistence;

namespace RenvoVio.WorkflowServer.OpenIddict;

public class ExternalCredentialsProcessor(WorkflowServerRuntime workflowServerRuntime) : IExternalCredentialsProcessor
{
    public async Task<Model.User> UserFromCredentialsAsync(string provider, string userId,
        IEnumerable<Claim> claims, string? tenantId)
    {
        var inClaims = new List<Claim>();
        foreach (var claim in claims)
        {
            switch (claim.Type)
            {
                // ClaimTypes.Name is matched before the outbound map is consulted, so it always
                // becomes "name".
                case ClaimTypes.Name:
                    inClaims.Add(new Claim(global::OpenIddict.Abstractions.OpenIddictConstants.Claims.Name, claim.Value));
                    break;
                default:
                {
                    // DefaultOutboundClaimTypeMap turns long schema claim URIs into short JWT
                    // names. Types it does not know fall through to the checks below and are
                    // otherwise kept unchanged.
                    if (JwtSecurityTokenHandler.DefaultOutboundClaimTypeMap.ContainsKey(claim.Type))
                    {
                        inClaims.Add(new Claim(JwtSecurityTokenHandler.DefaultOutboundClaimTypeMap[claim.Type],
                            claim.Value));
                    }
                    else if (claim.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")
                    {
                        inClaims.Add(new Claim(global::OpenIddict.Abstractions.OpenIddictConstants.Claims.Email, claim.Value));
                    }
                    else
                    {
                        inClaims.Add(claim);
                    }

                    break;
                }
            }
        }

        // When no name claim came through, one is built from the given and family names. "A" and
        // "B" give "A B", and a single part is used alone. With neither part, the user has no
        // name.
        if (inClaims.Any(x => x.Type == global::OpenIddict.Abstractions.OpenIddictConstants.Claims.Name) == false)
        {
            var givenName = inClaims
              .FirstOrDefault(x => x.Type == global::OpenIddict.Abstractions.OpenIddictConstants.Claims.GivenName)?.Value;
            var familyName = inClaims.FirstOrDefault(x =>
                 x.Type == global::OpenIddict.Abstractions.OpenIddictConstants.Claims.FamilyName)?.Value;

            if (givenName != null && familyName != null)
            {
                inClaims.Add(new Claim(global::OpenIddict.Abstractions.OpenIddictConstants.Claims.Name, givenName + " " + familyName));
            }
            else if (givenName != null)
            {
                inClaims.Add(new Claim(global::OpenIddict.Abstractions.OpenIddictConstants.Claims.Name, givenName));
            }
            else if (familyName != null)
            {
                inClaims.Add(new Claim(global::OpenIddict.Abstractions.OpenIddictConstants.Claims.Name, familyName));
            }
        }
        
        var name = inClaims.FirstOrDefault(c => c.Type == global::OpenIddict.Abstractions.OpenIddictConstants.Claims.Name)?.Value;
        var email = inClaims.FirstOrDefault(c => c.Type == global::OpenIddict.Abstractions.OpenIddictConstants.Claims.Email)?.Value;
        var phone = inClaims.FirstOrDefault(c => c.Type == global::OpenIddict.Abstractions.OpenIddictConstants.Claims.PhoneNumber)?.Value;
        // Only an email_verified claim equal to "true", in any case, counts. An unverified address
        // never leads to matching an existing account.
        var emailVerified = inClaims.Any(c => c.Type == global::OpenIddict.Abstractions.OpenIddictConstants.Claims.EmailVerified
                                              && string.Equals(c.Value, "true", StringComparison.OrdinalIgnoreCase));

        Model.User? user = null;

        if (!string.IsNullOrWhiteSpace(email) && emailVerified)
        {
            // The lookup is scoped by tenantId, which may be null.
            user = await DatabaseOperations.GetUserByEmailAsync(workflowServerRuntime.WorkflowRuntime, email!, tenantId).ConfigureAwait(false);
        }
       
        if (user == null)
        {
            // The edit model carries no Id, so the record is built only from the claim values and
            // the tenant.
            user = await DatabaseOperations.UpdateUserAsync(workflowServerRuntime.WorkflowRuntime, new UserEditModel
            {
                Email = email,
                Phone = phone,
                Name = name,
                TenantId = tenantId
            }).ConfigureAwait(false);
        }
        
        // Every call adds a fresh credential with a new Guid, also when the user was found by
        // email.
        await DatabaseOperations.AddUserCredentialAsync(workflowServerRuntime.WorkflowRuntime, user, new Credential
        {
            AuthType = AuthTypes.External,
            Login = userId,
            Id = Guid.NewGuid(),
            ExternalProviderName = provider,
        }).ConfigureAwait(false);
        return user;
    }
}

public class ExternalLoginProviderInfo
{
    public string? Name { get; set; } = null;

    public string? DisplayName { get; set; } = null;
}
