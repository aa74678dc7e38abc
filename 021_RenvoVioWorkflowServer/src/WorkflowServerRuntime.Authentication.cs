/*
 * Turns a login and password into a claims set and, when an HTTP context is given, a cookie
 * sign-in. The configured admin account is tried first by comparing a hash of the password with
 * the stored admin value. Otherwise the user store is searched and the password is hashed with the
 * salt of the matching credential. Both paths set the subject, which becomes the "sub" claim and
 * the success message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using RenvoVio.WorkflowServer.OpenIddict;
using RenvoVio.WorkflowServer.Utils;

namespace RenvoVio.WorkflowServer
{
    public partial class WorkflowServerRuntime
    {
        /// <summary>
        /// Checks a login and password, the admin account first and then the users' password
        /// credentials, and signs the caller in with a cookie. The success message is the subject.
        /// </summary>
        public async Task<object> AuthenticateAsync(HttpContext httpContext, string login, string password, string tenantId, bool remember)
        {
            if (string.IsNullOrEmpty(login))
            {
                // An empty or null login fails before any lookup.
                return new FailResponse("Login is required!");
            }

            List<Claim> claims;
            string subject;

            // The admin path needs a non-empty AdminLogin; a null password is hashed as an empty
            // string. A matching admin login with a wrong password falls through to the user
            // lookup.
            if (!string.IsNullOrEmpty(_security.AdminLogin) && login == _security.AdminLogin &&
                _security.AdminPassword == HashHelper.GenerateStringHash(password ?? string.Empty))
            {
                subject = AdminAccount.Subject;
                claims = new List<Claim>
                {
                    new Claim("sub", subject),
                    new Claim("name", login),
                    new Claim(WfsClaimTypes.AdminPanelAccess, true.ToString())
                };
            }
            else
            {
                var user = await DatabaseOperations.GetUserByLoginAsync(WorkflowRuntime, login, tenantId).ConfigureAwait(false);
                // The credential must be of the password type and have the same login, so a user
                // with only other kinds of credentials cannot sign in here.
                var credential = user?.Credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Password && c.Login == login);
                if (user == null || user.IsLocked || credential == null ||
                    credential.PasswordHash != PasswordHelper.GeneratePasswordHash(password ?? string.Empty, credential.PasswordSalt))
                {
                    // Unknown user, locked user, no credential and wrong password all give the
                    // same message.
                    return new FailResponse("Invalid login or password!");
                }

                subject = user.Id.ToString();
                claims = new List<Claim>
                {
                    new Claim("sub", subject),
                    new Claim("name", user.Name ?? login),
                    new Claim(WfsClaimTypes.UserId, subject),
                    new Claim(WfsClaimTypes.Roles, JsonConvert.SerializeObject(user.Roles), "json")
                };

                if (user.HasAdminRole())
                {
                    claims.Add(new Claim(WfsClaimTypes.AdminPanelAccess, true.ToString()));
                }
            }

            // With a null context the login is still checked and the subject is returned, but no
            // cookie is issued.
            if (httpContext != null)
            {
                var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme, "name", "role");
                // IsPersistent follows remember, so "remember" makes the cookie persistent instead
                // of a session cookie.
                await httpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity),
                    new AuthenticationProperties { IsPersistent = remember }).ConfigureAwait(false);
            }

            return new SuccessResponse(subject);
        }
    }
}
