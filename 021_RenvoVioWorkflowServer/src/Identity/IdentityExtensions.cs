/*
 * Registers the server's authentication and IdentityServer services on the web host, and adds
 * claim helpers that identify the caller. ConfigureIdentityServerServices runs
 * ConfigureIdentityServer only when the server settings do not disable the identity server.
 * ConfigureIdentityServer adds local API schemes, optional Facebook, Google and Okta sign-in, and
 * any extra providers the runtime supplies. It also sets up redirect URI validation, the in-memory
 * clients from IdentityServerConfig and a signing credential.
 * ConfigureFormsIdentityServerAuthentication separately sets up bearer token validation against
 * the server's own URL. IsArtificialAdminAsync checks roles in the database through the shared
 * WorkflowServerRuntime instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Tasks;
using IdentityServer4.AccessTokenValidation;
using IdentityServer4.Extensions;
using IdentityServer4.Hosting.LocalApiAuthentication;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Authentication.Facebook;
using Microsoft.AspNetCore.Authentication.Google;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace RenvoVio.WorkflowServer.Identity
{
    /// <summary>
    /// Provides extension method for IServiceCollection
    /// </summary>
    public static class IdentityExtensions
    {
        /// <summary>
        /// The registration is wrapped in ConfigureServices so it runs when the host builds its
        /// service collection. The HttpContext accessor is added here because
        /// SameHostRedirectUriValidator and PasswordAuthentication read the current request through
        /// it.
        /// </summary>
        public static IWebHostBuilder ConfigureIdentityServerServices(this IWebHostBuilder builder,
            WorkflowServerRuntime runtime)
        {
            return builder.ConfigureServices(s =>
            {
                if (!runtime.ServerSettings.DisableIdentityServer)
                {
                    s.AddHttpContextAccessor();
                    ConfigureIdentityServer(s, runtime);
                }
            });
        }

        /// <summary>
        /// Makes "Bearer" the default scheme and validates Forms API tokens against the server's
        /// own URL, reading roles from the "roles" claim; unlike ConfigureIdentityServerServices it
        /// does not look at DisableIdentityServer.
        /// </summary>
        public static IWebHostBuilder ConfigureFormsIdentityServerAuthentication(this IWebHostBuilder builder,
            WorkflowServerRuntime runtime)
        {
            return builder.ConfigureServices(s =>
            {
                s
                    .AddAuthentication("Bearer")
                    .AddIdentityServerAuthentication(options =>
                    {
                        options.Authority = runtime.GetServerUrl();
                        options.RequireHttpsMetadata = false;
                        options.ApiName = "Forms";
                        options.RoleClaimType = "roles";
                    });
            });
        }

        public static IIdentityServerBuilder ConfigureIdentityServer(this IServiceCollection services,
            WorkflowServerRuntime workflowServer)
        {
            var settings = workflowServer.ServerSettings;
            var identitySettings = workflowServer.ServerSettings.IdentityServerSettings;
            // Three local API schemes are registered, each named after the scope of the same name
            // in IdentityServerConfig.GetApiScopes and requiring that scope in the token.
            var authenticationBuilder = services.AddAuthentication()
                .AddLocalApi(
                    "WorkflowApi",
                    options => { options.ExpectedScope = "WorkflowApi"; })
                .AddLocalApi(
                    "AdminPanel",
                    options => { options.ExpectedScope = "AdminPanel"; })
                .AddLocalApi(
                    "Designer",
                    options => { options.ExpectedScope = "Designer"; });
            // An external provider is added only when IsExistsAuthOptions finds both a client id
            // and a secret. It signs in through the "idsrv.external" scheme, where
            // IdentityServer's external login flow picks up the result.
            if (IsExistsAuthOptions(identitySettings.FacebookSettings))
            {
                authenticationBuilder.AddFacebook(
                    options =>
                    {
                        options.ClientId = identitySettings.FacebookSettings.ClientId;
                        options.ClientSecret = identitySettings.FacebookSettings.ClientSecret;
                        options.SignInScheme = "idsrv.external";
                    });
            }

            if (IsExistsAuthOptions(identitySettings.GoogleSettings))
            {
                authenticationBuilder.AddGoogle(
                    options =>
                    {
                        options.ClientId = identitySettings.GoogleSettings.ClientId;
                        options.ClientSecret = identitySettings.GoogleSettings.ClientSecret;
                        options.SignInScheme = "idsrv.external";
                    });
            }

            // Okta also needs an issuer, which becomes the OpenID Connect authority. The code flow
            // returns to /authorization-code/callback, and the received tokens are saved with the
            // external sign-in.
            if (IsExistsAuthOptions(identitySettings.OktaSettings) &&
                !string.IsNullOrWhiteSpace(identitySettings.OktaSettings.Issuer))
            {
                authenticationBuilder.AddOpenIdConnect(
                    "Okta",
                    "Okta",
                    options =>
                    {
                        options.ClientId = identitySettings.OktaSettings.ClientId;
                        options.ClientSecret = identitySettings.OktaSettings.ClientSecret;
                        options.SignInScheme = "idsrv.external";
                        options.Authority = identitySettings.OktaSettings.Issuer;
                        options.CallbackPath = "/authorization-code/callback";
                        options.ResponseType = "code";
                        options.SaveTokens = true;
                        options.Scope.Add("openid");
                        options.Scope.Add("profile");
                        options.Scope.Add("email");
                        options.TokenValidationParameters.ValidateIssuer = false;
                        options.TokenValidationParameters.NameClaimType = "name";
                    });
            }

            // Providers supplied by the runtime get the same builder, so they add their schemes
            // after the built-in ones.
            foreach (var opc in workflowServer.OpenIdConnectProviderRegisterActions)
            {
                opc.Invoke(authenticationBuilder);
            }

            // allowedOriginsHosts collects full URLs, the frontend URL followed by the configured
            // redirect URLs, and redirectHosts collects host prefixes; GetClients expands both.
            var redirectHosts = new List<string>();
            var allowedOriginsHosts = new List<string>();

            if (!string.IsNullOrWhiteSpace(settings.FrontendUrl))
            {
                allowedOriginsHosts.Add(settings.FrontendUrl);
            }

            if (identitySettings?.RedirectUrls != null)
            {
                allowedOriginsHosts.AddRange(identitySettings.RedirectUrls);
            }

            if (identitySettings?.RedirectHosts?.Length > 0)
            {
                // A "*" entry anywhere in RedirectHosts discards the other hosts and registers
                // VoidHostRedirectUriValidator. The list keeps a single empty host, so GetClients
                // still produces paths such as "/login".
                if (!identitySettings.RedirectHosts.Any(c => c == "*"))
                {
                    redirectHosts.AddRange(identitySettings.RedirectHosts);
                }
                else
                {
                    redirectHosts = new List<string>() { string.Empty };
                    workflowServer.WorkflowRuntime.Logger.Info("'Redirect hosts provided '*'. Using VoidHostRedirectUriValidator");
                    services.AddTransient<IRedirectUriValidator, VoidHostRedirectUriValidator>();
                }
            }

            // With no hosts, the single empty host makes GetClients emit relative paths like
            // "/login", which SameHostRedirectUriValidator prefixes with the current scheme and
            // host. With "*" set and UseHostRedirectValidator true, HostRedirectUriValidator is
            // registered after VoidHostRedirectUriValidator, and Microsoft DI resolves the last
            // registration of a service.
            if (redirectHosts.Count == 0)
            {
                redirectHosts = new List<string>() { string.Empty };
                workflowServer.WorkflowRuntime.Logger.Info("No redirect hosts provided. Using SameHostRedirectUriValidator");
                services.AddTransient<IRedirectUriValidator, SameHostRedirectUriValidator>();
            }
            else if (identitySettings.UseHostRedirectValidator)
            {
                workflowServer.WorkflowRuntime.Logger.Info("Using HostRedirectUriValidator");
                services.AddTransient<IRedirectUriValidator, HostRedirectUriValidator>();
            }

            // A missing RedirectUrlsMobile becomes an empty list, not null.
            var clients = IdentityServerConfig.GetClients(
                redirectHosts,
                allowedOriginsHosts,
                new List<string>(identitySettings.RedirectUrlsMobile ?? new string[0])
            );

            // Grants, identity resources, scopes and clients are held in memory, so persisted
            // grants do not survive a restart. Profile data, client secrets and password grants
            // are handled by the server's own classes.
            var builder = services
                .AddIdentityServer(options =>
                {
                    options.UserInteraction.LogoutUrl = "/account/logout";
                    options.UserInteraction.LoginUrl = "/login";
                    options.InputLengthRestrictions.ClientSecret = 128;

                    // Adds /designerapi to the paths where IdentityServer applies its CORS policy,
                    // built from the clients' allowed origins.
                    options.Cors.CorsPaths.Add("/designerapi");
                })
                .AddInMemoryPersistedGrants()
                .AddInMemoryIdentityResources(IdentityServerConfig.GetIdentityResources())
                .AddInMemoryApiScopes(IdentityServerConfig.GetApiScopes())
                .AddInMemoryApiResources(IdentityServerConfig.GetApiResources())
                .AddInMemoryClients(clients)
                .AddProfileService<UserProfileService>()
                .AddSecretValidator<AccessTokenSecretValidator>()
                .AddResourceOwnerValidator<PasswordAuthentication>();

            // A configured certificate file that exists is loaded with its password and used for
            // RS256 signing. A missing file, or no file setting at all, falls back to a developer
            // signing credential and logs an error, so tokens are still issued.
            if (identitySettings != null)
            {
                if (!string.IsNullOrWhiteSpace(identitySettings.CertificateFile))
                {
                    if (!File.Exists(identitySettings.CertificateFile))
                    {
                        builder.AddDeveloperSigningCredential();
                        workflowServer.WorkflowRuntime
                            .Logger
                            .Error("Signing certificate file `" + identitySettings.CertificateFile +
                                   "` for Identity Server not found.");
                    }
                    else
                    {
                        builder.AddSigningCredential(new
                            X509Certificate2(identitySettings.CertificateFile,
                                identitySettings.CertificatePassword), "RS256");
                    }
                }
                else
                {
                    builder.AddDeveloperSigningCredential();
                    workflowServer.WorkflowRuntime
                        .Logger
                        .Error(
                            "Configuration for signing JWT tokens wasn't provided.");
                }
            }

            return builder;
        }

        /// <summary>
        /// An anonymous user yields null; otherwise the result is the subject id claim.
        /// </summary>
        public static string GetIdentity(this ClaimsPrincipal user)
        {
            if (!user.IsAuthenticated())
            {
                return null;
            }

            return user.Identity.GetSubjectId();
        }

        /// <summary>
        /// Only the exact subject id "admin" counts; role claims are not looked at.
        /// </summary>
        public static bool IsAdminAccount(this ClaimsPrincipal user)
        {
            if (!user.IsAuthenticated())
            {
                return false;
            }

            return user.Identity.GetSubjectId() == "admin";
        }

        /// <summary>
        /// A subject id that is not a GUID returns false without a database call. Otherwise the
        /// stored user's Roles must contain "admin", and null Roles gives false.
        /// </summary>
        public static async Task<bool> IsArtificialAdminAsync(this ClaimsPrincipal user)
        {
            if (!user.IsAuthenticated())
            {
                return false;
            }

            if (!Guid.TryParse(user.Identity.GetSubjectId(), out var id))
            {
                return false;
            }

            var info = await DatabaseOperations.GetUserAsync(WorkflowServerRuntime.Instance.WorkflowRuntime, id, false);
            return info.Roles?.Contains("admin") ?? false;
        }

        /// <summary>
        /// An id or secret that is whitespace only counts as missing.
        /// </summary>
        public static bool IsExistsAuthOptions(AuthOptions options)
        {
            return options != null &&
                   !string.IsNullOrWhiteSpace(options.ClientId) &&
                   !string.IsNullOrWhiteSpace(options.ClientSecret);
        }
    }
}
