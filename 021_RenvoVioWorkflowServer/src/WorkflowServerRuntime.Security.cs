using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using RenvoVio.WorkflowServer.OpenIddict;
using RenvoVio.WorkflowServer.Utils;

namespace RenvoVio.WorkflowServer
{
    public partial class WorkflowServerRuntime
    {
        private const string SecurityParameterType = "Security";

        /// <summary>
        /// The admin account lives in global parameters (Security/AdminLogin, AdminPassword as a
        /// hash, AuthEnabled); they are cached and read again by ResetSecuritySettings.
        /// </summary>
        private (string AdminLogin, string AdminPassword, bool AuthEnabled) _security;

        public void ResetSecuritySettings()
        {
            var provider = WorkflowRuntime.PersistenceProvider;
            _security = (
                provider.LoadGlobalParameterAsync<string>(SecurityParameterType, "AdminLogin").GetAwaiter().GetResult(),
                provider.LoadGlobalParameterAsync<string>(SecurityParameterType, "AdminPassword").GetAwaiter().GetResult(),
                provider.LoadGlobalParameterAsync<bool>(SecurityParameterType, "AuthEnabled").GetAwaiter().GetResult());
        }

        public Task<bool> GetAuthEnabledAsync()
        {
            return Task.FromResult(_security.AuthEnabled);
        }

        /// <summary>
        /// Returns null when the request may go on, else the response to send. While
        /// authentication is off everything is allowed.
        /// </summary>
        public async Task<ServerResponse> CheckAuthorizationAsync(HttpRequest request, string policy)
        {
            if (!await GetAuthEnabledAsync().ConfigureAwait(false))
            {
                return null;
            }

            var user = request.HttpContext.User;
            if (!(user?.Identity?.IsAuthenticated ?? false))
            {
                return new EmptyServerResponse(StatusCodes.Status401Unauthorized);
            }

            var authorizationService = request.HttpContext.RequestServices.GetRequiredService<IAuthorizationService>();
            var result = await authorizationService.AuthorizeAsync(user, policy).ConfigureAwait(false);
            return result.Succeeded ? null : new EmptyServerResponse(StatusCodes.Status403Forbidden);
        }

        /// <summary>
        /// Tells the login page how to sign in: "none" while authentication is off, "oidc" through
        /// the built-in OpenIddict server, else "basic" (login form and cookie).
        /// </summary>
        public ServerResponse GetAuthInfo()
        {
            var type = !_security.AuthEnabled
                ? SecurityTypes.None
                : ServerSettings.DisableOpenIddictServer ? SecurityTypes.Basic : SecurityTypes.Oidc;

            return new JsonServerResponse(JsonConvert.SerializeObject(new
            {
                authEnabled = _security.AuthEnabled,
                type,
                authority = GetServerUrl(),
                clientId = Clients.Admin
            }));
        }
    }
}
