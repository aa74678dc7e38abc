/*
 * Turns the claims from an external sign-in into a local user. Claim types are renamed to short
 * names, a display name is built from given and family name when missing, and name, email and
 * phone are read out. An existing user is looked up by email only when that email is verified;
 * otherwise a new user record is saved. In both cases an external credential tying the provider
 * and its user id to that user is stored.
 */
using System.Threading.Tasks;
using RenvoVio.WorkflowServer.Identity;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using System;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Users;

namespace RenvoVio.WorkflowServer.Identity
{
    public class ExternalCredentialsProcessor : IExternalCredentialsProcessor
    {
        private readonly WorkflowServerRuntime _workflowServerRuntime;

        public ExternalCredentialsProcessor(WorkflowServerRuntime workflowServerRuntime)
        {
            _workflowServerRuntime = workflowServerRuntime;
        }

        public async Task<User> UserFromCredentialsAsync(string provider, string userId, IEnumerable<Claim> claims, string tenantId)
        {
            var normalizedClaims = new List<Claim>();
            // The long name URI is checked first, so it always becomes "name"; the email URI
            // branch is reached only when the outbound map has no entry for that type. Unmatched
            // claims are kept unchanged.
            foreach (var claim in claims)
            {
                if (claim.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")
                    normalizedClaims.Add(new Claim("name", claim.Value));
                else if (JwtSecurityTokenHandler.DefaultOutboundClaimTypeMap.ContainsKey(claim.Type))
                    normalizedClaims.Add(new Claim(JwtSecurityTokenHandler.DefaultOutboundClaimTypeMap[claim.Type], claim.Value));
                else if (claim.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")
                    normalizedClaims.Add(new Claim("email", claim.Value));
                else
                    normalizedClaims.Add(claim);
            }

            // Example: given_name "Ann" and family_name "Lee" give "Ann Lee"; with only one
            // present, that part alone is used; with neither, no name claim is added and name
            // stays null.
            if (!normalizedClaims.Any(x => x.Type == "name"))
            {
                var firstName = normalizedClaims.FirstOrDefault(x => x.Type == "given_name")?.Value;
                var lastName = normalizedClaims.FirstOrDefault(x => x.Type == "family_name")?.Value;

                if(firstName!=null && lastName!=null)
                    normalizedClaims.Add(new Claim("name", firstName + " " + lastName));
                else if (firstName != null)
                    normalizedClaims.Add(new Claim("name", firstName));
                else if (lastName != null)
                    normalizedClaims.Add(new Claim("name", lastName));
            }


            // When a type appears more than once, the first claim of that type wins.
            string name = normalizedClaims.FirstOrDefault(c => c.Type == "name")?.Value;
            string email = normalizedClaims.FirstOrDefault(c => c.Type == "email")?.Value;
            string phone = normalizedClaims.FirstOrDefault(c => c.Type == "phone_number")?.Value;

            // Only the text "true", in any letter case, counts as verified; a missing claim means
            // false.
            bool emailVerified = string.Equals(normalizedClaims.FirstOrDefault(c => c.Type == "email_verified")?.Value, "true", StringComparison.OrdinalIgnoreCase);

            User user = null;
            // Requiring a verified email keeps an unverified address from attaching this login to
            // an existing account.
            if (!string.IsNullOrWhiteSpace(email) && emailVerified)
                user =
                    await
                        DatabaseOperations.GetUserByEmailAsync(_workflowServerRuntime.WorkflowRuntime, email, tenantId).ConfigureAwait(false);

            // The saved user returned by UpdateUserAsync becomes the result, with any of email,
            // phone or name possibly null.
            if (user == null)
                user = await DatabaseOperations.UpdateUserAsync(
                    _workflowServerRuntime.WorkflowRuntime,
                    new UserEditModel { Email = email, Phone = phone, Name = name, TenantId = tenantId })
                    .ConfigureAwait(false);

            // The credential records the provider's user id as Login under a fresh Guid, so a
            // later ExternalLogonService lookup by provider and user id can find this user.
            await
                DatabaseOperations.AddUserCredentialAsync(
                    _workflowServerRuntime.WorkflowRuntime,
                        user,
                        new Credential { AuthType = AuthTypes.External, Login = userId, Id = Guid.NewGuid(), ExternalProviderName = provider })
                    .ConfigureAwait(false);

            return user;
        }
    }
}
