/*
 * Checks a client's shared secret for IdentityServer by handing it to the workflow server runtime
 * as a token. The check fails unless the parsed secret is a shared secret and the client has at
 * least one configured secret of type "AccessToken". Only then is the credential passed to the
 * runtime's ValidateToken, and a true answer is the only way to succeed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IdentityServer4;
using IdentityServer4.Models;
using IdentityServer4.Validation;

namespace RenvoVio.WorkflowServer.Identity
{
    public class AccessTokenSecretValidator : ISecretValidator
    {
        private readonly WorkflowServerRuntime _runtime;
        
        public AccessTokenSecretValidator(WorkflowServerRuntime runtime)
        {
            _runtime = runtime;
        }

        public Task<SecretValidationResult> ValidateAsync(IEnumerable<Secret> secrets, ParsedSecret parsedSecret)
        {

            // One failed result is built up front and returned from every failing branch.
            var failureResult = Task.FromResult(new SecretValidationResult { Success = false });

            if (parsedSecret.Type != IdentityServerConstants.ParsedSecretTypes.SharedSecret)
            {
                _runtime.WorkflowRuntime.Logger.Debug("Global parameter secret validator cannot process {type}", parsedSecret.Type ?? "null");
                return failureResult;
            }

            // Only the presence of an "AccessToken" secret is checked; its value is not compared
            // with the credential.
            var any = secrets.Where(s => s.Type == "AccessToken").Any();
            if (!any)
            {
                _runtime.WorkflowRuntime.Logger.Debug("No global parameter secrets configured for client.");
                return failureResult;
            }

            // The cast uses as, so a credential that is not a string reaches ValidateToken as
            // null.
            var credential = parsedSecret.Credential as string;

            if (_runtime.ValidateToken(credential))
            {
                return Task.FromResult(new SecretValidationResult { Success = true });
            }
            else
            {
                _runtime.WorkflowRuntime.Logger.Debug("No matching parameter secret found.");
            }

            return failureResult;
        }
    }
}
