/*
 * Registers the server's authentication and authorization services and provides claim helpers for
 * admin checks. ConfigureOpenIddictServerServices picks one of two paths. With the OpenIddict
 * server enabled, ConfigureOpenIddict adds logging, an in-memory EF Core store, the same schemes
 * and policies as the other path, and the OpenIddict core, server and client. When it is disabled,
 * ConfigureAuthorization runs alone. Either way, requests authenticate through the
 * "WorkflowServer" policy scheme, which forwards to JWT bearer or cookie handling. The
 * ClaimsPrincipal helpers read the "sub" and "user_id" claims, and one of them also looks up the
 * user's roles in the database.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;
using OpenIddict.Client;
using OpenIddict.Server;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer.Model;

// ReSharper disable CheckNamespace
namespace RenvoVio.WorkflowServer.OpenIddict
// ReSharper restore CheckNamespace
{
    public static class OpenIddictExtensions
    {
        /// <summary>
        /// Works through ConfigureServices, so DisableOpenIddictServer is read when the host builds
        /// its service container, not when this method is called.
        /// </summary>
        public static IWebHostBuilder ConfigureOpenIddictServerServices(
            this IWebHostBuilder builder,
            WorkflowServerRuntime runtime)
        {
            return builder.ConfigureServices(services =>
            {
                if (!runtime.ServerSettings.DisableOpenIddictServer)
                {
                    services.AddHttpContextAccessor();
                    ConfigureOpenIddict(services, runtime);
                }
                else
                {
                    // Without the OpenIddict server the host still gets the same schemes and
                    // policies, but no token endpoints, token store or OpenIddict client.
                    ConfigureAuthorization(services, runtime.ServerSettings);
                }
            });
        }

        /// <summary>
        /// Adds cookie and JWT bearer handlers behind a policy scheme named "WorkflowServer", which
        /// is the default for authenticate, sign-in and challenge. It also adds two named policies.
        /// Both branches above call this, so a change here affects the server with and without
        /// OpenIddict.
        /// </summary>
        private static IServiceCollection ConfigureAuthorization(this IServiceCollection services, ServerSettings settings)
        {
            services.AddAuthentication(options =>
                    {
                        options.DefaultAuthenticateScheme = "WorkflowServer";
                        options.DefaultSignInScheme = "WorkflowServer";
                        options.DefaultChallengeScheme = "WorkflowServer";
                    })
                    .AddCookie(options =>
                    {
                        options.Cookie.HttpOnly = true;
                        // The browser keeps this cookie away from scripts and sends it only over
                        // HTTPS, so a plain-HTTP request carries no auth cookie.
                        options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
                        options.Cookie.Path = "/";
                    })
                    .AddJwtBearer(options =>
                    {
                        options.RequireHttpsMetadata = true;
                        // Keeps claim names as they appear in the token, so "sub" and "name" are
                        // not mapped to long ClaimTypes URIs; the policies below look up the short
                        // names.
                        options.MapInboundClaims = false;

                        // If the certificate file exists, its key becomes the issuer signing key
                        // and that key is itself validated. Otherwise no signing key is set here
                        // and key validation is off. Both branches require audience
                        // "WorkflowServer" and an unexpired token, and skip the issuer check.
                        if (!string.IsNullOrWhiteSpace(settings.CertificateFile) && File.Exists(settings.CertificateFile))
                        {
                            var certificate = new X509Certificate2(settings.CertificateFile, settings.CertificatePassword);
                            var signingKey = new X509SecurityKey(certificate);

                            options.TokenValidationParameters = new TokenValidationParameters
                            {
                                ValidateIssuer = false,
                                ValidateAudience = true,
                                ValidAudience = "WorkflowServer",
                                ValidateLifetime = true,
                                ValidateIssuerSigningKey = true,
                                IssuerSigningKey = signingKey
                            };
                        }
                        else
                        {
                            options.TokenValidationParameters = new TokenValidationParameters
                            {
                                ValidateIssuer = false,
                                ValidateAudience = true,
                                ValidAudience = "WorkflowServer",
                                ValidateLifetime = true,
                                ValidateIssuerSigningKey = false,
                            };
                        }
                    })
                    .AddPolicyScheme("WorkflowServer", null, options =>
                    {
                        // Picks the handler for each request from the Authorization header.
                        // "Bearer eyJ..." goes to the JWT scheme ("Bearer"); a missing header or
                        // any other value, such as "Basic ...", goes to the cookie scheme
                        // ("Cookies").
                        options.ForwardDefaultSelector = context =>
                        {
                            var token = context.Request.Headers.Authorization.FirstOrDefault();
                            // With no header, FirstOrDefault gives null and the test falls to
                            // false. The prefix match is case-sensitive, so "bearer x" is also
                            // sent to cookies.
                            if (token?.StartsWith("Bearer") ?? false)
                            {
                                return "Bearer";
                            }

                            return "Cookies";
                        };
                    });

            services.AddAuthorization(options =>
            {
                // Requires an authenticated user with "sub" and "name" claims of any value, plus
                // "admin_panel_access" equal to "True", the text bool.ToString produces. Claim
                // values are compared ordinally, so "true" does not match.
                options.AddPolicy("AdminPalenAccessRequired", policy =>
                              {
                                  policy.RequireAuthenticatedUser();
                                  policy.RequireClaim("sub");
                                  policy.RequireClaim("name");
                                  policy.RequireClaim("admin_panel_access", true.ToString());
                              });

                // Lighter policy: any authenticated user with a "sub" claim.
                options.AddPolicy("AuthenticatedAccessRequired", policy =>
                {
                    policy.RequireAuthenticatedUser();
                    policy.RequireClaim("sub");
                });
            });
            return services;
        }


        /// <summary>
        /// Builds the OpenIddict stack on top of ConfigureAuthorization and returns the builder
        /// from AddClient. Its certificate comes from OpenIddictServerSettings, not from the
        /// top-level ServerSettings file that ConfigureAuthorization uses for JWT validation, so
        /// the two may name different files.
        /// </summary>
        private static OpenIddictBuilder ConfigureOpenIddict(this IServiceCollection services, WorkflowServerRuntime workflowServer)
        {
            var workflowServerSettings = workflowServer.ServerSettings;
            var settings = workflowServerSettings.OpenIddictServerSettings;

            // SetMinimumLevel applies to every category in the host, not only OpenIddict;
            // OpenIddict categories go further down to Trace.
            services.AddLogging(logging =>
                    {
                        logging.SetMinimumLevel(LogLevel.Debug);
                        logging.AddFilter("OpenIddict", LogLevel.Trace);

                        logging.AddConsole();
                    });

            // The store is the host's own: a name alone is shared by every host of the process.
            var databaseRoot = new Microsoft.EntityFrameworkCore.Storage.InMemoryDatabaseRoot();
            // Context and options are scoped, so each request scope gets its own context, but all
            // of them share databaseRoot and its data. That data lives only in process memory.
            services.AddDbContext<OpenIddictDbContext>(options =>
                              {
                                  options.UseInMemoryDatabase("WorkflowServer", databaseRoot);
                                  options.UseOpenIddict();
                              },
                              ServiceLifetime.Scoped,
                              ServiceLifetime.Scoped);

            // Same schemes and policies as the disabled-server path, so authorization attributes
            // behave alike in both modes.
            services.ConfigureAuthorization(workflowServerSettings);

            // OpenIddict core keeps its applications, authorizations, scopes and tokens in
            // OpenIddictDbContext, that is, in the in-memory store above.
            return services.AddOpenIddict()
                           .AddCore(options => { options.UseEntityFrameworkCore().UseDbContext<OpenIddictDbContext>(); })
                           .AddServer(options =>
                                      {
                                          options.SetTokenEndpointUris("/connect/token")
                                              .SetAuthorizationEndpointUris("/connect/authorize")
                                              .SetEndSessionEndpointUris("/connect/endsession")
                                              .SetUserInfoEndpointUris("/connect/userinfo");

                                          // Only the authorization code and client credentials
                                          // grants are enabled; the server rejects requests for
                                          // any other grant type.
                                          options.AllowAuthorizationCodeFlow();
                                          options.AllowClientCredentialsFlow();

                                          options.RegisterScopes(OpenIddictServerConfig.GetApiScopes().ToArray());

                                          // Token requests may omit client_id, so callers need no
                                          // registered application.
                                          options.AcceptAnonymousClients();

                                          // Passthrough lets authorization and end-session
                                          // requests continue to the application's own endpoint
                                          // code after OpenIddict has validated them. Token and
                                          // userinfo requests stay inside the OpenIddict pipeline.
                                          options.UseAspNetCore()
                                                 .EnableEndSessionEndpointPassthrough()
                                                 .EnableAuthorizationEndpointPassthrough();

                                          // Keys are added only when a certificate file is named.
                                          // If the named file is missing, ephemeral keys are
                                          // generated anew at every start, so tokens issued before
                                          // a restart no longer validate. An existing file
                                          // supplies one certificate for both signing and
                                          // encryption. Access tokens are left unencrypted in both
                                          // cases.
                                          if (settings != null && !string.IsNullOrWhiteSpace(settings.CertificateFile))
                                          {
                                              if (!System.IO.File.Exists(settings.CertificateFile))
                                              {
                                                  options.AddEphemeralEncryptionKey();
                                                  options.AddEphemeralSigningKey().DisableAccessTokenEncryption();
                                              }
                                              else
                                              {
                                                  var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(settings.CertificateFile, settings.CertificatePassword);
                                                  options
                                                      .AddSigningCertificate(certificate)
                                                      .AddEncryptionCertificate(certificate)
                                                      .DisableAccessTokenEncryption();
                                              }
                                          }

                                          // Adds ClientCredentialsGrantHandler through its
                                          // descriptor and OpenIddictErrorHandler as a singleton
                                          // for the ProcessErrorContext event.
                                          options.AddEventHandler(ClientCredentialsGrantHandler.Descriptor);

                                          options.AddEventHandler<OpenIddictServerEvents.ProcessErrorContext>(context =>
                                          {
                                              context.UseSingletonHandler<OpenIddictErrorHandler>();
                                          });
                                      })
                           .AddClient(Options =>
                                      {
                                          // With no provider registration actions, the early
                                          // return leaves the client without flows, keys or
                                          // integrations.
                                          if (workflowServer.OpenIdConnectProviderRegisterActionsOpenIddict.Length == 0)
                                              return;

                                          Options.AllowAuthorizationCodeFlow();
                                          Options.AddEphemeralEncryptionKey()
                                                 .AddEphemeralSigningKey();

                                          Options.UseSystemNetHttp();
                                          Options.UseAspNetCore();

                                          Options.AddEventHandler<OpenIddictClientEvents.ApplyRedirectionResponseContext>(builder =>
                                          {
                                              builder.UseSingletonHandler<CustomRedirectHandler>();
                                          });

                                          // Actions run after the defaults above, in registration
                                          // order, so each can add providers or override earlier
                                          // settings.
                                          foreach (var action in workflowServer.OpenIdConnectProviderRegisterActionsOpenIddict)
                                          {
                                              action(Options);
                                          }
                                      });
        }

        /// <summary>
        /// Returns null when the principal has no identity, is not authenticated, or lacks a
        /// "user_id" claim.
        /// </summary>
        public static string? GetIdentity(this ClaimsPrincipal user)
        {
            if (!(user.Identity?.IsAuthenticated ?? false))
            {
                return null;
            }

            return user.FindFirstValue("user_id");
        }



        /// <summary>
        /// String equality is ordinal, so "Admin" in "sub" does not count.
        /// </summary>
        public static bool IsAdminAccount(this ClaimsPrincipal user)
        {
            return (user.Identity?.IsAuthenticated ?? false) && user.FindFirstValue("sub") == "admin";
        }

        /// <summary>
        /// Both checks are case-sensitive: the name must be exactly "admin", or the role list must
        /// hold exactly "admin".
        /// </summary>
        public static bool HasAdminRole(this User user)
        {
            if (user.Name == "admin")
                return true;

            if (user.Roles.Contains("admin"))
                return true;

            return false;
        }

        /// <summary>
        /// First checks without I/O: the built-in account with sub "admin" returns true at once.
        /// Otherwise "user_id" must parse as a Guid, or the result is false. The user is then
        /// loaded through WorkflowServerRuntime.Instance, which must already be set. Unlike the
        /// User overload, only the stored roles are checked, not the name.
        /// </summary>
        public static async Task<bool> HasAdminRole(this ClaimsPrincipal user)
        {
            if (user.IsAdminAccount())
                return true;

            if (!Guid.TryParse(user.GetClaim("user_id"), out var id))
                return false;
            var dbUser = await DatabaseOperations.GetUserAsync(WorkflowServerRuntime.Instance!.WorkflowRuntime, id, false).ConfigureAwait(false);
            return dbUser.Roles.Contains("admin");
        }
    }
}
