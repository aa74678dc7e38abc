/*
 * Sets up the ASP.NET Core pipeline for the workflow server and handles every request that no
 * mapped endpoint takes. SubscribeProcessing registers middleware, the workflow API and the
 * SignalR hubs, then adds a terminal handler that picks one branch by path: the OpenID Connect
 * authorize and end-session flows, the workflow, designer and config APIs, account, login, health
 * checks, an error page, or static files from the backend folder. Each branch yields a
 * ServerResponse, and Respond copies its headers, status and body into the HTTP response. HTML
 * files pass through ReplaceBaseUrl so their base href matches the configured PathBase, which
 * BaseHref and IsPathBaseExist read from WorkflowServerRuntime.Instance. Any exception in the
 * handler is logged and turned into a plain-text 500.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Builder;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.SignalR;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using RenvoVio.Workflow.Api;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.RealTimeTrackingPlugin.Hubs;
using FluentFTP;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using RenvoVio.WorkflowServer.Hubs;
using RenvoVio.WorkflowServer.OpenIddict;
using System.IO;
using System.Net;
using Microsoft.AspNetCore.ResponseCompression;

namespace RenvoVio.WorkflowServer
{
    public static class HttpRequestsProcessor
    {
        /// <summary>
        /// Route paths are compared after UsePathBase has removed the base. WorkflowApiUrl,
        /// LoginUrl and AccountUrl match as prefixes, and the other API and health paths match
        /// exactly, ignoring case.
        /// </summary>
        public const string WorkflowApiUrl = "/workflowapi";
        public const string DesignerApiUrl = "/designerapi";
        public const string ConfigApiUrl = "/configapi";
        public const string LoginUrl = "/login";
        public const string AuthInfoUrl = "/auth-info";
        public const string AccountUrl = "/account";
        public const string LivenessUrl = "/liveness";
        public const string ReadinessUrl = "/readiness";
        /// <summary>
        /// It has no leading slash because it is compared with single path segments. It is also the
        /// query key that ErrorProcessingSync reads for the error text.
        /// </summary>
        public const string ErrorUrl = "error";

        /// <summary>
        /// This is the base tag the served HTML is expected to contain. ReplaceBaseUrl and
        /// ProccessErrorPage swap it for BaseHref.
        /// </summary>
        public static string EmptyBaseHref => "<base href=\"/\"/>";
        /// <summary>
        /// With PathBase "/wf/" this yields &lt;base href="/wf/"/&gt;. PathBase is read again on
        /// every access.
        /// </summary>
        public static string BaseHref { get { return "<base href=\"" + WorkflowServerRuntime.Instance.ServerSettings.PathBase + "\"/>"; } }
        /// <summary>
        /// False when PathBase is exactly "/". In that case base href rewriting is skipped and the
        /// forward.html branch never applies.
        /// </summary>
        public static bool IsPathBaseExist => WorkflowServerRuntime.Instance.ServerSettings.PathBase != "/";

        /// <summary>
        /// Configures the whole app on the builder and returns the builder for chaining. The
        /// runtime argument is used inside the handler, while PathBase and the admin headers come
        /// from WorkflowServerRuntime.Instance.
        /// </summary>
        public static IWebHostBuilder SubscribeProcessing(this IWebHostBuilder builder, WorkflowServerRuntime workflowServer)
        {
            builder.Configure(app =>
            {
                // This runs first so that, for requests under the base, Request.Path below
                // excludes the base and Request.PathBase holds it. Requests outside the base keep
                // an empty PathBase, and the forward branch detects that.
                app.UsePathBase(WorkflowServerRuntime.Instance.ServerSettings.PathBase);

                app.ConfigureForwardHeaders(workflowServer);
                app.UseRouting();
                app.UseCors();
                app.UseAuthentication();
                app.UseAuthorization();

                app.UseEndpoints(e =>
                {
                    e.MapWorkflowApi();
                    e.MapHub<MetadataHub>("/metadata-hub");
                    e.MapHub<AutocompleteHub>("/autocomplete-hub");
                    e.MapHub<WorkflowEngineHub>("/workflowHub");
                });

                // Because it comes after UseEndpoints, compression wraps only the requests that no
                // endpoint matched and that fall through to the handler below.
                app.UseResponseCompression();
                app.Run(async context =>
                {
                    try
                    {
                        // Admin headers are added before any branch runs, so redirects and JSON
                        // errors carry them too. The catch block's Clear discards them again.
                        HttpUtil.FillResponseHeader(context, WorkflowServerRuntime.Instance.ServerSettings.OpenIddictServerSettings.AdminHeaders);
                        // A request with no path becomes an empty string, so the comparisons below
                        // never see null.
                        var path = context.Request.Path.HasValue ? context.Request.Path.Value : string.Empty;

                        if (path.Equals("/connect/authorize", StringComparison.OrdinalIgnoreCase))
                        {
                            // Null means OpenIddict found no authorization request here, and the
                            // handler answers with a 400 JSON error.
                            var request = context.GetOpenIddictServerRequest();
                            if (request == null)
                            {
                                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                                await context.Response.WriteAsJsonAsync(new { error = "Invalid OpenID Connect request" });
                                return;
                            }

                            var result = await context.AuthenticateAsync();
                            if (!result.Succeeded || result.Principal == null)
                            {
                                // With prompt=none the client asked for no user interaction. So
                                // instead of redirecting to the login page, the handler forbids
                                // through OpenIddict with login_required and the original state.
                                if (request.HasPromptValue("none"))
                                {
                                    var response = new OpenIddictResponse
                                    {
                                        Error = "login_required",
                                        ErrorDescription = "The user is not logged in.",
                                        State = request.State
                                    };

                                    await context.ForbidAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme, new AuthenticationProperties(new Dictionary<string, string?>
                                    {
                                        [".error"] = response.Error,
                                        [".error_description"] = response.ErrorDescription,
                                        ["State"] = response.State
                                    }));

                                    return;
                                }

                                // The login page gets the client's redirect_uri, or "/" when
                                // absent, escaped as returnUrl, plus client_id. For example,
                                // PathBase "/wf/" gives /wf/login?returnUrl=...&client_id=....
                                var returnUrl = request.RedirectUri ?? "/";
                                var loginUrl = $"{workflowServer.ServerSettings.PathBase}login?" +
                                               $"returnUrl={Uri.EscapeDataString(returnUrl)}" +
                                               $"&client_id={request.ClientId}";

                                context.Response.Redirect(loginUrl);
                                return;
                            }

                            // Claims are taken from context.User as filled by UseAuthentication,
                            // and each claim is sent to both the access token and the identity
                            // token.
                            var identity = new ClaimsIdentity(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);

                            identity.AddClaims(context.User.Claims);
                            foreach (var claim in identity.Claims)
                            {
                                claim.SetDestinations(new[] { OpenIddictConstants.Destinations.AccessToken, OpenIddictConstants.Destinations.IdentityToken });
                            }

                            var ticket = new ClaimsPrincipal(identity);
                            // The granted scopes are exactly those the request asked for, and the
                            // audience is fixed to WorkflowServer.
                            ticket.SetScopes(request.GetScopes());
                            ticket.SetAudiences("WorkflowServer");

                            // The authorization code is expected in the OpenIddict server response
                            // read next. If it is missing or empty, the handler answers 400
                            // instead of redirecting.
                            await context.SignInAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme, ticket);

                            var codeResponse = context.GetOpenIddictServerResponse();
                            if (codeResponse == null || string.IsNullOrEmpty(codeResponse.Code))
                            {
                                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                                await context.Response.WriteAsJsonAsync(new { error = "Failed to generate authorization code" });
                                return;
                            }

                            var redirectUri = request.RedirectUri;
                            if (string.IsNullOrEmpty(redirectUri))
                            {
                                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                                await context.Response.WriteAsJsonAsync(new { error = "Missing redirect_uri" });
                                return;
                            }

                            // Any query already on redirect_uri is replaced, not extended. For
                            // code abc and state s1, a redirect_uri ending in /cb?x=1 becomes
                            // /cb?code=abc&state=s1.
                            var uriBuilder = new UriBuilder(redirectUri)
                            {
                                Query = "code=" + codeResponse.Code + "&state=" + request.State
                            };

                            context.Response.Redirect(uriBuilder.ToString());
                            return;
                        }

                        ServerResponse serverResponse;

		               // The branches are tried in order and the first match wins, so earlier
		               // paths take precedence over later prefixes and over the static-file
		               // fallback at the end.
		               if (path is not null && path.Equals("/connect/endsession", StringComparison.OrdinalIgnoreCase))
                       {
                           serverResponse = await EndSessionAsync(context).ConfigureAwait(false);
                       }
                       else if (IsPathBaseExist && context.Request.PathBase == string.Empty)
                       {
                           serverResponse = BackendProcessingSync("/forward.html", workflowServer.ServerSettings.BackendFolder, workflowServer.WorkflowRuntime, ReplaceBaseUrl);
                       }
                       else if (path.StartsWith(WorkflowApiUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            string operation = null;
                            string id = null;

                            // The text after "/workflowapi/" is split on '/':
                            // /workflowapi/getprocess/42 gives operation getprocess and id 42.
                            // Both /workflowapi and /workflowapi/ are too short, so both stay
                            // null.
                            if (path.Length > WorkflowApiUrl.Length + 1)
                            {
                                string[] apiComponents = path.Substring(WorkflowApiUrl.Length + 1).Split('/');
                                if (apiComponents.Length > 0) operation = apiComponents[0];
                                if (apiComponents.Length > 1) id = apiComponents[1];
                            }

                            workflowServer.WorkflowRuntime.Logger?.Debug(
                                "Workflow API {Method} {Operation} {Id} ({QueryString}): {RemoteIpAddress}",
                                context.Request.Method,
                                operation,
                                id,
                                context.Request.QueryString,
                                context.Connection.RemoteIpAddress);
                      
                            serverResponse = await workflowServer.WorkflowApiProcessingAsync(context.Request, operation, id)
                                .ConfigureAwait(false);
                        }
                        else if (path.Equals(DesignerApiUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            // A non-null result from the authorization check is the rejection and
                            // is sent as is. Only null lets the designer API run.
                            serverResponse = await workflowServer.CheckAuthorizationAsync(context.Request, "AdminPalenAccessRequired").ConfigureAwait(false);
                            if (serverResponse == null)
                            {
                                workflowServer.WorkflowRuntime.Logger?.Debug("Designer API {Method} ({QueryString}): {RemoteIpAddress}", context.Request.Method, context.Request.QueryString, context.Connection.RemoteIpAddress);

                                serverResponse = await workflowServer.DesignerApiProcessingAsync(context.Request)
                                    .ConfigureAwait(false);
                            }
                        }
                        else if (path.Equals(ConfigApiUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            workflowServer.WorkflowRuntime.Logger?.Debug("Config API {Method} ({QueryString}): {RemoteIpAddress}", context.Request.Method, context.Request.QueryString, context.Connection.RemoteIpAddress);
                            
                            serverResponse = await workflowServer.ConfigApiProcessingAsync(context.Request)
                                .ConfigureAwait(false);
                        }
                        else if (path.Equals(AuthInfoUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            serverResponse = workflowServer.GetAuthInfo();
                        }
                        else if (path.StartsWith(LoginUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            workflowServer.WorkflowRuntime.Logger?.Debug("Login ({QueryString}): {RemoteIpAddress}", context.Request.QueryString, context.Connection.RemoteIpAddress);

                            // Any path that starts with /login serves login.html, including the
                            // login redirect built by the authorize branch.
                            serverResponse = BackendProcessingSync("/login.html", workflowServer.ServerSettings.BackendFolder, workflowServer.WorkflowRuntime, ReplaceBaseUrl);
                        }
                        
                        else if (path.StartsWith(AccountUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            // Splitting /account/register on '/' gives "", "account", "register",
                            // so parts[2] is the action. /account alone gives two parts and a 404.
                            var parts = path.Split('/');
                            if (parts.Length >= 3)
                            {
                                serverResponse = await AccountRequestProcessor.ProcessRequestAsync(workflowServer, context, parts[2])
                                    .ConfigureAwait(false);
                            }
                            else
                            {
                                serverResponse = new EmptyServerResponse(404);
                            }
                        }
                        else if (path.Equals(LivenessUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            workflowServer.WorkflowRuntime.Logger?.Debug("Liveness {Method} ({QueryString}): {RemoteIpAddress}", context.Request.Method, context.Request.QueryString, context.Connection.RemoteIpAddress);
                            
                            serverResponse = await LivenessCheckAsync(workflowServer)
                                .ConfigureAwait(false);
                        }
                        else if (path.Equals(ReadinessUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            workflowServer.WorkflowRuntime.Logger?.Debug("Readiness {Method} ({QueryString}): {RemoteIpAddress}", context.Request.Method, context.Request.QueryString, context.Connection.RemoteIpAddress);

                            serverResponse = await ReadinessCheckAsync(workflowServer)
                                .ConfigureAwait(false);
                        }
                        else if (path.GetPathSegments().Contains(ErrorUrl, StringComparer.OrdinalIgnoreCase))
                        {
                            serverResponse = ErrorProcessingSync(workflowServer.ServerSettings.BackendFolder, workflowServer.WorkflowRuntime, context);
                        }

                        else if (!context.Request.Path.HasValue || path.Equals("/"))
                        {
                            workflowServer.WorkflowRuntime.Logger?.Debug("{Method} file {Path} ({QueryString}): {RemoteIpAddress}", context.Request.Method, context.Request.Path, context.Request.QueryString, context.Connection.RemoteIpAddress);

                            // The root path serves index.html with a public cache lifetime of
                            // 31104000 seconds (360 days), unless the file response already set
                            // Cache-Control.
                            serverResponse = BackendProcessingSync("/index.html", workflowServer.ServerSettings.BackendFolder, workflowServer.WorkflowRuntime, ReplaceBaseUrl);

                            if(!serverResponse.Headers.ContainsKey("Cache-Control"))
                            {
                                serverResponse.Headers.Add("Cache-Control", "public,max-age=31104000");
                            }
                        }
                        else
                        { 
                            workflowServer.WorkflowRuntime.Logger?.Debug("{Method} file {Path} ({QueryString}): {RemoteIpAddress}", context.Request.Method, context.Request.Path, context.Request.QueryString, context.Connection.RemoteIpAddress);

                            // A path containing ".." is answered with 404 before it is joined to
                            // the backend folder.
                            if(path.IndexOf("..",StringComparison.Ordinal) >= 0)
                            {   
                                serverResponse = new EmptyServerResponse(404);
                            }
                            else
                            {
                                serverResponse = BackendProcessingSync(path, workflowServer.ServerSettings.BackendFolder, workflowServer.WorkflowRuntime, ReplaceBaseUrl);

                                if(!serverResponse.Headers.ContainsKey("Cache-Control"))
                                {
                                    serverResponse.Headers.Add("Cache-Control", "public,max-age=31104000");
                                }
                            }
                        }
                        // Only branches that produced a ServerResponse reach this point. The
                        // authorize branch has already written its response and returned.
                        await Respond(serverResponse, context.Response).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        workflowServer.LogException(ex);
                        context.Response.Clear();
                        string text = "Internal server error";
                        context.Response.StatusCode = 500;
                        await context.Response.WriteAsync(text, System.Text.Encoding.UTF8).ConfigureAwait(false);
                    }
                });
            });
            return builder;
        }

        /// <summary>
        /// Liveness only shows that the process answers requests. It logs and returns 200 without
        /// checking the runtime or the database.
        /// </summary>
        private static Task<ServerResponse> LivenessCheckAsync(WorkflowServerRuntime workflowServer)
        {
            workflowServer.WorkflowRuntime.Logger?.Info("Liveness check passed at {Time}", DateTime.UtcNow);
            return Task.FromResult<ServerResponse>(new EmptyServerResponse(200));
        }

        /// <summary>
        /// Returns 200 only when the workflow runtime is running and the database check passes;
        /// either failure gives 503. The runtime is checked first, so no database call is made
        /// while it is stopped.
        /// </summary>
        private static async Task<ServerResponse> ReadinessCheckAsync(WorkflowServerRuntime workflowServer)
        {
            if (workflowServer.WorkflowRuntime.IsRunning)
            {
                if (await DatabaseOperations.CheckDatabaseConnectionAsync(workflowServer.WorkflowRuntime))
                {
                    workflowServer.WorkflowRuntime.Logger?.Info("Readiness check passed at {Time}", DateTime.UtcNow);
                    return new EmptyServerResponse(200);
                }
                else
                {
                    workflowServer.WorkflowRuntime.Logger?.Error("Readiness check failed at {Time}. Database connection is not healthy.", DateTime.UtcNow);
                    return new EmptyServerResponse(503);
                }
            }
            else
            {
                workflowServer.WorkflowRuntime.Logger?.Error("Readiness check failed at {Time}. Workflow runtime is not running.", DateTime.UtcNow);
                return new EmptyServerResponse(503);
            }
        }

        /// <summary>
        /// Serves as the content processor for backend files. Text is rewritten only when a
        /// PathBase is set and the extension is exactly ".html" (case-sensitive); every other file
        /// keeps its original stream.
        /// </summary>
        public static async Task<Stream> ReplaceBaseUrl(string fileName, Stream fileStream)
        {
            if(IsPathBaseExist && Path.GetExtension(fileName) == ".html")
            {
                return await StreamTextProcessingAsync(
                    fileStream, 
                    (body) => body.Replace(EmptyBaseHref, BaseHref));
            }
            return fileStream;
        }

        /// <summary>
        /// Reads the whole stream as text, applies the transform and returns a new in-memory UTF-8
        /// stream. The result is therefore fully buffered rather than read from the file.
        /// </summary>
        internal static async Task<Stream> StreamTextProcessingAsync(Stream fileStream,
                                                                     Func<string,string> textProcessing)
        {
            string body = await new StreamReader(fileStream).ReadToEndAsync();
            body = textProcessing.Invoke(body);
            return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(body));
        }

        /// <summary>
        /// Folder and localPath are joined by plain concatenation, so localPath must start with
        /// "/", as in "wwwroot" + "/index.html". An existing file becomes a FileServerResponse that
        /// applies contentProcessing. Otherwise the result is 404, and a missing folder is also
        /// logged and printed to the console.
        /// </summary>
        public static ServerResponse BackendProcessingSync(string localPath, string folder, WorkflowRuntime runtime, Func<string,Stream,Task<Stream>> contentProcessing)
        {
            var fullPath = folder + localPath;
            if (File.Exists(fullPath))
                return new FileServerResponse(fullPath, contentProcessing);
            if (!Directory.Exists(folder))
            {
                runtime?.Logger?.Error("WorkflowServer ERROR: Not found backend folder '{folder}' (fullpath: '{fullPath}'). Check the path (BackendFolder parameter) in config.json.", folder, Path.GetFullPath(folder));
                Console.WriteLine($"WorkflowServer ERROR: Not found backend folder '{folder}' (fullpath: '{Path.GetFullPath(folder)}'). Check the path (BackendFolder parameter) in config.json.");
            }
            return new EmptyServerResponse(404);
        }

        /// <summary>
        /// The first "error" and "description" query values fill error.html, falling back to
        /// "Unknown error" and "Unknown description". Files other than .html pass through
        /// unchanged.
        /// </summary>
        private static ServerResponse ErrorProcessingSync(string folder, WorkflowRuntime runtime, HttpContext context)
        {
            string error = "Unknown error";
            string description = "Unknown description";
            if (context.Request.Query.TryGetValue(ErrorUrl, out var errorSeg))
            {
                error = errorSeg[0];
            }

            if(context.Request.Query.TryGetValue("description", out var descriptionSeg))
            {
                description = descriptionSeg[0];
            }
                                
            return BackendProcessingSync("/error.html", folder, runtime, (fileName, stream)=>
                                                                         {
                                                                             if(Path.GetExtension(fileName) == ".html")
                                                                             {
                                                                                 return StreamTextProcessingAsync(stream, (body) => ProccessErrorPage(body, error, description));
                                                                             }
                                                                             return Task.FromResult(stream);
                                                                         });
        }

        /// <summary>
        /// Headers are copied first, then the status is set, then the body is streamed, because
        /// headers cannot change once the body has started.
        /// </summary>
        public static async Task Respond(ServerResponse serverResponse, HttpResponse httpResponse)
        {
            // Content-Type is skipped here because it is set through the ContentType property
            // below.
            foreach (var header in serverResponse.Headers.Where(r => r.Key != "Content-Type"))
            {
                httpResponse.Headers.Append(header.Key, header.Value);
            }

            if (serverResponse.Headers.ContainsKey("Content-Type"))
                httpResponse.ContentType = serverResponse.Headers["Content-Type"];

            httpResponse.StatusCode = serverResponse.StatusCode;
            
            // Non-file responses get no-cache unless a Cache-Control header was already copied
            // above. File responses keep whatever their branch set.
            if(!(serverResponse is FileServerResponse) 
                && !httpResponse.Headers.ContainsKey("Cache-Control"))
            {
                httpResponse.Headers.Append("Cache-Control", "no-cache");
            }

            using (var output = httpResponse.Body)
            {
                // The response's WriteStream delegate writes the body, and the body stream is
                // disposed afterwards.
                await serverResponse.WriteStream.Invoke(output).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Signs out of the default scheme, then redirects. A post-logout URI from the OpenIddict
        /// request is used as is. Otherwise the raw query value is used only if IsLocalUrl accepts
        /// it, and anything else ends at "/".
        /// </summary>
        internal static async Task<ServerResponse> EndSessionAsync(HttpContext context)
        {
            await context.SignOutAsync();

            string redirectUri = context.GetOpenIddictServerRequest()?.PostLogoutRedirectUri;
            if (redirectUri == null)
            {
                redirectUri = context.Request.Query["post_logout_redirect_uri"].ToString();
                if (!IsLocalUrl(redirectUri))
                {
                    redirectUri = null;
                }
            }
            
            var redirectUrl = redirectUri;
            if (!string.IsNullOrEmpty(redirectUrl))
            {
                return new RedirectServerResponse(redirectUrl);
            }

            return new RedirectServerResponse("/");
        }

        /// <summary>
        /// Accepts only app-relative paths: "/" and "/home" pass, while "", "home", "//host",
        /// "/\host" and strings containing control characters fail.
        /// </summary>
        private static bool IsLocalUrl(string url)
        {
            return !string.IsNullOrEmpty(url)
                   && url[0] == '/'
                   && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'))
                   && !url.Any(char.IsControl);
        }

        /// <summary>
        /// Placeholders are HTML-encoded before insertion, so an error text like &lt;b&gt; shows
        /// literally. The base href is replaced every time; with PathBase "/", BaseHref equals
        /// EmptyBaseHref and the replacement changes nothing.
        /// </summary>
        internal static string ProccessErrorPage(string page, string errorHeader, string errorDescription)
        {
            page = page.Replace("{errorHeaderMessage}", WebUtility.HtmlEncode(errorHeader));
            page = page.Replace("{errorDescriptionMessage}", WebUtility.HtmlEncode(errorDescription));
            page = page.Replace(EmptyBaseHref, BaseHref);
            return page;
        }
    }
}
