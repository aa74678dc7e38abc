/*
 * Gives IdentityServer the profile claims and the active status for a signed-in subject. The
 * subject "admin" is answered without a database lookup. Any other subject id is parsed as a Guid
 * and the user is loaded through DatabaseOperations.GetUserAsync. Profile claims come from the
 * user record and include JSON-encoded roles and a list of external logins labelled with provider
 * display names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityServer4.Extensions;
using IdentityServer4.Models;
using IdentityServer4.Services;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using RenvoVio.WorkflowServer.Model;

namespace RenvoVio.WorkflowServer.Identity
{
    public class UserProfileService  : IProfileService
    {
        private readonly WorkflowServerRuntime _runtime;
        private readonly IHttpContextAccessor _httpContextAccessor;
        
        public UserProfileService(WorkflowServerRuntime runtime, 
            IHttpContextAccessor httpContextAccessor
        )
        {
            _runtime = runtime;
            _httpContextAccessor = httpContextAccessor;
        }
        
        /// <summary>
        /// Convert information from identity server to profile information support for client application
        /// </summary>
        public async Task GetProfileDataAsync(ProfileDataRequestContext context)
        {
            // A missing sub claim throws. A subject that is neither "admin" nor a Guid makes
            // Guid.Parse below throw FormatException.
            var subjectId = context.Subject?.GetSubjectId();
            if (subjectId == null)
                throw new Exception("No sub claim present");

            if (subjectId == "admin") //Admin is special case with superuser rights
            {
                // Admin claims go through AddRequestedClaims, which keeps only the claim types the
                // client asked for. Regular users' claims below are added to IssuedClaims
                // directly, with no such filter.
                context.AddRequestedClaims(new List<Claim>()
                {
                    new Claim("sub", "admin"),
                    new Claim("name", "admin"),
                });

                return;
            }

            var user = await DatabaseOperations.GetUserAsync(
                _runtime.WorkflowRuntime,
                Guid.Parse(subjectId),
                true
            ).ConfigureAwait(false);

            // An unknown user gets no claims and raises no error.
            if (user != null)
            {
                var claims = await GetUserClaimsAsync(user).ConfigureAwait(false);
                foreach (var claim in claims)
                {
                    context.IssuedClaims.Add(claim);
                }
            }
        }

        /// <summary>
        /// Check if user is active
        /// </summary>
        public async Task IsActiveAsync(IsActiveContext context)
        {
            var subjectId = context.Subject?.GetSubjectId();
            
            if (subjectId == null)
                throw new Exception("No subject Id claim present");

            if (subjectId == "admin")
            {
                context.IsActive = true;
                return;
            }

            var user = await DatabaseOperations.GetUserAsync(
                _runtime.WorkflowRuntime,
                Guid.Parse(subjectId), 
                false).ConfigureAwait(false);

            // Missing and locked users are both inactive. Users locked by the directory import are
            // therefore refused here.
            context.IsActive = user != null && !user.IsLocked;
        }
        
        private async Task<IEnumerable<Claim>> GetUserClaimsAsync(User user)
        {
            // preferred_username and name both carry the user's Name.
            var result = new List<Claim>
            {
                new Claim("sub", user.Id.ToString()), 
                new Claim("preferred_username", user.Name),
                new Claim("name", user.Name)
            };

            if (user.Email != null)
            {
                result.Add(new Claim("email", user.Email));
            }

            if (user.Phone != null)
            {
                result.Add(new Claim("phone_number", user.Phone));
            }

            // All roles travel as one claim holding a JSON array, marked with the value type
            // "json".
            result.Add(new Claim("roles", JsonConvert.SerializeObject(user.Roles), "json"));
            
            var externals = user.Credentials.Where(x => x.AuthType == AuthTypes.External);
            if (externals.Count() > 0) {
                // Provider display names depend on the current HttpContext. An external login
                // whose provider is not found keeps its stored provider name.
                var providers = await _runtime.ExternalLogonService.GetExternalProvidersAsync(_httpContextAccessor.HttpContext).ConfigureAwait(false);
                result.Add(new Claim("ext_logins", JsonConvert.SerializeObject(externals.Select(x => new {Name = providers.FirstOrDefault(p => p.Name == x.ExternalProviderName)?.DisplayName ?? x.ExternalProviderName, Id = x.Id})), "json"));
            } else {
                // An empty JSON array is emitted so that the ext_logins claim is always present.
                result.Add(new Claim("ext_logins", JsonConvert.SerializeObject(new string[] { } ), "json"));
            }
            
            return result;
        }

    }
}
