/*
 * Validates resource-owner password grants by passing the current HTTP context, user name and
 * password to the workflow server's AuthenticateAsync. On a SuccessResponse, its Message becomes
 * the subject of a successful local password grant. Any other response leaves the context's
 * default result in place, so the grant is not accepted.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityModel;
using IdentityServer4;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Http;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.WorkflowServer.Identity
{
    public class PasswordAuthentication : IResourceOwnerPasswordValidator
    {
        private readonly WorkflowServerRuntime _runtime;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public PasswordAuthentication( WorkflowServerRuntime runtime, IHttpContextAccessor httpContextAccessor )
        {
            _runtime = runtime;
            _httpContextAccessor = httpContextAccessor;
        }

        public async Task ValidateAsync( ResourceOwnerPasswordValidationContext context )
        {
            var response = await _runtime.AuthenticateAsync( _httpContextAccessor.HttpContext, context.UserName, context.Password, null, true );

            // The success message is used as the subject id, which GetIdentity later reads back
            // from the token.
            if( response is SuccessResponse succResp )
                context.Result = new GrantValidationResult( succResp.Message, OidcConstants.AuthenticationMethods.Password, authenticationTime: null, identityProvider: IdentityServerConstants.LocalIdentityProvider );
        }
    }
}
