/*
 * Runs a second Kestrel web host for the frontend. It serves forms, the workflow, flow, data and
 * user endpoints, the OIDC helper pages, the logo and static files. The constructor loads the
 * port, access type, customization and autorun flag from the "Frontend" global parameters and may
 * start the host at once. StartAsync stores the port and sets Autorun, so the next load starts the
 * host again. Every request goes through the single terminal handler built in SubscribeProcessing,
 * and every answer is written by Respond.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Dom;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer.Helpers;
using RenvoVio.WorkflowServer.Identity;
using RenvoVio.WorkflowServer.Model;


namespace RenvoVio.WorkflowServer.Forms;

/// <summary>
/// Holds the frontend host's settings and running state, and is passed as `this` into the
/// Authorization checks.
/// </summary>
public class FormManager
{
    /// <summary>
    /// Route prefixes are matched case-insensitively with StartsWith. The text after the prefix and
    /// one more character is split on '/' into a name and an id.
    /// </summary>
    public const string WorkflowUrl = "/workflow";
    public const string FlowUrl = "/flow";
    public const string DataUrl = "/data";
    public const string UserUrl = "/user";
    public const string RenewUrl = "/silentRenew.html";
    public const string MonitorUrl = "/monitorframe.html";
    /// <summary>
    /// Fallback used by GetDefaultPort only when the server settings give no DefaultFrontendPort.
    /// </summary>
    public const int DefaultPort = 8078;
    /// <summary>
    /// Port the host binds to. GetWebHost reads it, so StartAsync assigns it before building the
    /// host.
    /// </summary>
    public int Port;
    /// <summary>
    /// Set only after host.StartAsync returns. Stop clears it, so a failed restart leaves it false.
    /// </summary>
    public bool Started;

    /// <summary>
    /// Receives the message of the exception caught during an automatic or explicit start.
    /// </summary>
    public string ErrorMessage;

    private readonly WorkflowServerRuntime _serverRuntime;

    /// <summary>
    /// Loaded from the stored "AccessType" parameter. When nothing is stored, it takes the enum's
    /// default value.
    /// </summary>
    public AccessType AccessType { get; set; }

    /// <summary>
    /// Supplies the colours that ReplaceContentAsync substitutes into the frontend stylesheet.
    /// </summary>
    public FrontendCustomization Customization { get; set; }

    /// <summary>
    /// The currently built host. Each StartAsync replaces it after Stop has stopped and disposed
    /// the previous one.
    /// </summary>
    private IWebHost host;

    public FormManager(
        WorkflowServerRuntime serverRuntime)
    {
        _serverRuntime = serverRuntime;
        // Blocks until the parameters are loaded. If Autorun is stored as true, this also starts
        // the host before the form plugin below is registered.
        RefreshRuntimeParametersAsync().Wait();

        FormPlugin formPlugin = new FormPlugin();
        _serverRuntime.WorkflowRuntime.WithPlugin(formPlugin);
    }

    private int GetDefaultPort()
    {
        // Example: with DefaultFrontendPort null this returns 8078; with 9000 configured it
        // returns 9000.
        return _serverRuntime.ServerSettings.DefaultFrontendPort ?? DefaultPort;
    }

    /// <summary>
    /// Loads the port, access type, customization and autorun flag in that order. Port is therefore
    /// set before StartAsync() reads it.
    /// </summary>
    public async Task RefreshRuntimeParametersAsync()
    {
        int? port = await _serverRuntime.WorkflowRuntime.PersistenceProvider.LoadGlobalParameterAsync<int?>("Frontend", "Port").ConfigureAwait(false);
        // A stored port wins. When no port is stored, the configured or built-in default applies.
        Port = port ?? GetDefaultPort();
        
        AccessType? accessType = await _serverRuntime.WorkflowRuntime.PersistenceProvider.LoadGlobalParameterAsync<AccessType?>("Frontend", "AccessType").ConfigureAwait(false);
        this.AccessType = accessType.GetValueOrDefault();

        FrontendCustomization customization = await FrontendCustomization.CreateAsync().ConfigureAwait(false);
        Customization = customization;

        bool? autoRun = await _serverRuntime.WorkflowRuntime.PersistenceProvider.LoadGlobalParameterAsync<bool?>("Frontend", "Autorun").ConfigureAwait(false);
        // Only an explicit true starts the host; null and false leave it stopped.
        if (autoRun == true)
        {
            try
            {
                // StartAsync catches failures inside its own try. This catch sees exceptions from
                // the steps before that try, such as Stop.
                await StartAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                _serverRuntime.LogException(ex);
            }
        }
    }

    /// <summary>
    /// A value that Enum.TryParse rejects is ignored, so neither storage nor the property changes.
    /// The value is persisted before the in-memory property is updated.
    /// </summary>
    public async Task ChangeAccessTypeAsync(string value)
    {
        if (Enum.TryParse(value, out AccessType accessType))
        {
            await _serverRuntime.WorkflowRuntime.PersistenceProvider.SaveGlobalParameterAsync("Frontend", "AccessType", accessType.Name()).ConfigureAwait(false);
            AccessType = accessType;
        }
    }

    public async Task StartAsync()
    {
        await StartAsync(Port).ConfigureAwait(false);
    }
    
    /// <summary>
    /// Returns without any effect unless the server type is Server. Otherwise it stops any running
    /// host first, so the old host is released before a new one is bound.
    /// </summary>
    public async Task StartAsync(int port)
    {
        if (_serverRuntime.ServerSettings.ServerType != ServerType.Server) return;

        Stop();
        try
        {
            // The default port is not stored; the parameter is deleted so later loads follow the
            // current default. Example: default 8078, port 8078 deletes the parameter; port 9000
            // saves 9000.
            if (port == GetDefaultPort())
            {
                await _serverRuntime.WorkflowRuntime.PersistenceProvider.DeleteGlobalParametersAsync("Frontend", "Port").ConfigureAwait(false);
            }
            else
            {
                await _serverRuntime.WorkflowRuntime.PersistenceProvider.SaveGlobalParameterAsync("Frontend", "Port", port).ConfigureAwait(false);
            }

            Port = port;

            host = GetWebHost();
            await host.StartAsync().ConfigureAwait(false);
            Started = true;

            // Autorun is saved only after a successful start, so a later
            // RefreshRuntimeParametersAsync restarts the host on the same port.
            await _serverRuntime.WorkflowRuntime.PersistenceProvider.SaveGlobalParameterAsync("Frontend", "Autorun", true)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failures are recorded and logged but not rethrown. Callers learn the outcome from
            // Started and ErrorMessage.
            ErrorMessage = ex.Message;
            _serverRuntime.WorkflowRuntime.Logger
                ?.Error(ex, "Caught a FormManager exception");
        }
    }

    public void Stop()
    {
        // Blocks until the host stops. When no host has been built yet, both calls are skipped and
        // only Started is cleared.
        host?.StopAsync().Wait();
        host?.Dispose();
        Started = false;
    }
    
    /// <summary>
    /// Builds the host from the server URL with its port replaced by the frontend Port. Services,
    /// CORS, compression, SignalR and authentication come from the shared extension methods.
    /// </summary>
    public IWebHost GetWebHost()
    {
        var info = ServerSettings.GetUrlInfo(_serverRuntime.ServerSettings.Url);
        info.Port = Port;

        var builder = new WebHostBuilder()
            .RegisterWorkflowServerRuntime(_serverRuntime)
            .ConfigureCorsServices(_serverRuntime)
            .ConfigureCompression(_serverRuntime)
            .ConfigureSignalR(_serverRuntime)
            .ConfigureFormsIdentityServerAuthentication(_serverRuntime)
            .UseKestrel(StartupServerExtensions.GetKestrelOptionsForHttps(_serverRuntime.ServerSettings, info))
            .UseContentRoot(Directory.GetCurrentDirectory());
        
        // For HTTPS the Kestrel options built above carry the endpoint. Only plain HTTP needs
        // UseUrls with the rewritten URL.
        if (!info.IsHttps)
        {
            var urlForHttpServer = info.ToUrl();
            builder.UseUrls(urlForHttpServer);
        }

        builder.UseIIS().ConfigureHostedServices();

        // The request pipeline must be configured before Build.
        SubscribeProcessing(builder);

        return builder.Build();
    }

    /// <summary>
    /// Renders a form as JSON with three parts: the body HTML, a parameter map, and the text of
    /// every script element as "extenders". When no document is produced, it returns an empty
    /// text/html response instead.
    /// </summary>
    public async Task<StringServerResponse> GetResultFormAsync(
        Form form, bool embedded, Dictionary<string, object> data = null, string extraContent = null)
    {
        var doc = await FormOperations.GetFormDocumentAsync(_serverRuntime, form, embedded, extraContent).ConfigureAwait(false);
        try
        {
            if (doc == null)
                return new StringServerResponse(string.Empty, "text/html; charset=UTF-8");

            Dictionary<string, object> commonParameters = new Dictionary<string, object>();

            var resultData = await GetCommonParametersAsync().ConfigureAwait(false);

            // Without caller data, the common parameters are used as they are. With caller data,
            // caller keys win and common keys fill only the gaps. Example: data
            // {"authorityUrl":"x"} keeps "x".
            if (data == null)
            {
                commonParameters = resultData;
            }
            else
            {
                foreach (var keyValuePair in data)
                {
                    commonParameters.Add(keyValuePair.Key, keyValuePair.Value);
                }

                foreach (var keyValuePair in resultData)
                {
                    if (!commonParameters.ContainsKey(keyValuePair.Key))
                    {
                        commonParameters.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                }
            }

            // The form's field list is added only when no caller value named "fields" exists. A
            // null list becomes an empty one.
            if (!commonParameters.ContainsKey("fields"))
            {
                commonParameters.Add("fields", form.Fields ?? new List<FormField>());
            }

            return new StringServerResponse(
                JsonConvert.SerializeObject(
                    new
                    {
                        html = doc?.Body?.InnerHtml,
                        parameters = commonParameters,
                        extenders = doc?.Scripts.ToList().Select(s => s.InnerHtml).ToList()
                    }),
                "application/json");
        }
        finally
        {
            // The document is disposed only after the strings above have been serialized.
            doc?.Dispose();
        }
    }

    /// <summary>
    /// Parameters shared by the form JSON and the bootstrap page. At present this is only the
    /// server URL, under the key "authorityUrl".
    /// </summary>
    private Task<Dictionary<string, object>> GetCommonParametersAsync()
    {
        return Task.FromResult(new Dictionary<string, object>
        {
            {"authorityUrl", _serverRuntime.GetServerUrl()}
        });
    }

    /// <summary>
    /// Reads bootstrap.html from the frontend folder, rewrites its base URL and parses it with
    /// AngleSharp. It then adds a script that passes the common parameters as JSON to
    /// WorkflowServer.DataExtend.
    /// </summary>
    public async Task<StringServerResponse> GetBootstrapAsync()
    {
        using var stream = File.OpenRead(_serverRuntime.ServerSettings.FrontendFolder + "/bootstrap.html");

        var content = await HttpRequestsProcessor.ReplaceBaseUrl(".html", stream);

        using var result = await BrowsingContext
            .New(Configuration.Default)
            .OpenAsync((req) => req.Content(content)).ConfigureAwait(false);

        // The page's last script element is the insertion anchor. A page without scripts makes
        // Last throw, and the request handler then answers 500.
        var lastStript = result.Scripts.Last();
        var scriptTag = result.CreateElement("script");
        
        scriptTag.InnerHtml = $"WorkflowServer.DataExtend({JsonConvert.SerializeObject(await GetCommonParametersAsync().ConfigureAwait(false))});";

        lastStript.InsertBefore(scriptTag);

        return new StringServerResponse(result.ToHtml(), "text/html; charset=UTF-8");
    }

    /// <summary>
    /// The caller passes only RenewUrl or MonitorUrl, so only those two files are read. The page
    /// receives the request's origin and the server URL as JavaScript variables.
    /// </summary>
    public async Task<StringServerResponse> GetOidcClientPageAsync(string url, string origin)
    {
        using var stream = File.OpenRead(_serverRuntime.ServerSettings.FrontendFolder + url);

        var content = await HttpRequestsProcessor.ReplaceBaseUrl(".html", stream);

        using var result = await BrowsingContext
            .New(Configuration.Default)
            .OpenAsync((req) => req.Content(content)).ConfigureAwait(false);

        var lastStript = result.Scripts.Last();
        var scriptTag = result.CreateElement("script");
        // Both values go through ToScriptString, so an empty or missing Referer becomes an empty
        // JavaScript string.
        scriptTag.InnerHtml =
            $"var OriginUrl = {ToScriptString(origin)}; var AuthorityUrl = {ToScriptString(_serverRuntime.GetServerUrl())}";

        lastStript.InsertBefore(scriptTag);

        return new StringServerResponse(result.ToHtml(), "text/html; charset=UTF-8");
    }

    private static string ToScriptString(string value)
    {
        return JsonConvert.SerializeObject(value ?? string.Empty,
            new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
    }
    
    /// <summary>
    /// Middleware order matters: path base, forwarded headers, CORS, authentication and compression
    /// run before the terminal handler. The handler then resolves each request in a fixed order:
    /// forward page, custom form URLs, path prefixes, logo, static files.
    /// </summary>
    private void SubscribeProcessing(IWebHostBuilder builder)
    {
        builder.Configure(app =>
        {
            // Reads the path base from the static runtime instance rather than from
            // _serverRuntime.
            app.UsePathBase(WorkflowServerRuntime.Instance.ServerSettings.PathBase);
            app.ConfigureForwardHeaders(_serverRuntime);
            app.UseCors();
            app.UseAuthentication();
            app.UseResponseCompression();
            app.Run(async context =>
            {
                try
                {
                    HttpUtil.FillResponseHeader(context,
                        WorkflowServerRuntime.Instance.ServerSettings.IdentityServerSettings.FrontHeaders);

                    await context.AuthenticateAsync("Bearer").ConfigureAwait(false);

                    // A request without a path is treated as "" and falls through to the static
                    // file branch.
                    var path = context.Request.Path.HasValue ? context.Request.Path.Value! : string.Empty;
                    // "dataonly" and "template" count by presence alone, whatever their value.
                    // "embedded" is false when missing or not a boolean.
                    bool isDataRequest = context.Request.Query.ContainsKey("dataonly");
                    bool isTemplateRequest = context.Request.Query.ContainsKey("template");
                    bool.TryParse(context.Request.Query["embedded"], out bool embedded);
                    bool isGet = context.Request.Method.Equals("GET", StringComparison.InvariantCultureIgnoreCase);

                    ServerResponse serverResponse = null;

                    // When a path base is configured and the request arrived without it, the
                    // handler answers with forward.html from the frontend folder and stops.
                    if (HttpRequestsProcessor.IsPathBaseExist)
                    {
                        if (!context.Request.PathBase.HasValue)
                        {
                            const string forwardPage = "/forward.html";
                            serverResponse = HttpRequestsProcessor.BackendProcessingSync(
                                forwardPage,
                                _serverRuntime.ServerSettings.FrontendFolder,
                                _serverRuntime.WorkflowRuntime,
                                HttpRequestsProcessor.ReplaceBaseUrl);

                            await Respond(serverResponse, context.Response).ConfigureAwait(false);
                            return;
                        }
                    }

                    // Query keys are lowercased and multiple values are joined by
                    // StringValues.ToString. Two query keys differing only in case make
                    // ToDictionary throw, which ends in the 500 answer.
                    var parameters = context.Request.Query.ToDictionary(
                        c => c.Key.ToLower(), c => c.Value.ToString());

                    Stream fileStream = null;

                    // For non-GET requests, form fields and then JSON body fields are added only
                    // where the key is still free. Priority is therefore query, then form, then
                    // body.
                    if (!isGet)
                    {
                        if (context.Request.HasFormContentType)
                        {
                            foreach (var keyValuePair in context.Request.Form)
                            {
                                if (!parameters.ContainsKey(keyValuePair.Key))
                                {
                                    parameters.Add(keyValuePair.Key, keyValuePair.Value.ToString());
                                }
                            }

                            // Only the first uploaded file is passed on.
                            fileStream = context.Request.Form.Files.FirstOrDefault()?.OpenReadStream();
                        }

                        if (context.Request.Body != null)
                        {
                            var body = await new StreamReader(context.Request.Body).ReadToEndAsync().ConfigureAwait(false);
                            // An empty body deserializes to null and adds nothing. A body that is
                            // not a JSON object throws and ends in the 500 answer. Nested values
                            // are added as their ToString text.
                            var themeFromBody = JsonConvert.DeserializeObject<Dictionary<string, object>>(body);

                            if (themeFromBody != null)
                            {
                                foreach (var keyValuePair in themeFromBody)
                                {
                                    if (!parameters.ContainsKey(keyValuePair.Key))
                                    {
                                        parameters.Add(keyValuePair.Key, keyValuePair.Value?.ToString());
                                    }
                                }
                            }
                        }
                    }

                    // Custom form URLs are checked before any prefix route, by exact
                    // case-sensitive equality. The first matching form decides the response.
                    var forms = await FormOperations.GetFormsAsync(_serverRuntime, false).ConfigureAwait(false);
                    foreach (var form in forms)
                    {
                        if (path != form.CustomUrl) continue;
                        _serverRuntime.WorkflowRuntime.Logger?.Debug(
                            "FormManager {Method} {Name} ({QueryString}): {RemoteIpAddress}",
                            context.Request.Method, form.Name, context.Request.QueryString, context.Connection.RemoteIpAddress);
                    
                        // Data requests and every non-GET request get the JSON result of
                        // GetResultFormDataAsync. A GET with "template" gets the form JSON after a
                        // view check. Any other GET gets the bootstrap page.
                        if (isDataRequest || !isGet)
                        {
                            var result = await GetResultFormDataAsync(new RequestOptions
                            {
                                Name = form.Name,
                                Method = context.Request.Method,
                                Parameters = parameters,
                                FileStream = fileStream,
                                UserId = context.User.GetIdentity()
                            }, context.User).ConfigureAwait(false);

                            serverResponse = new JsonServerResponse(result, "application/json");
                        }
                        else
                        {
                            if (isTemplateRequest)
                            {
                                if (!Authorization.AuthorizeView(context.User, form, this))
                                {
                                    serverResponse = new EmptyServerResponse(401);
                                    // Leaves the loop with a 401 response, so the prefix routes
                                    // are not tried.
                                    break;
                                }

                                serverResponse = await GetResultFormAsync(form,embedded).ConfigureAwait(false);
                            }
                            else
                            {
                                serverResponse = await GetBootstrapAsync().ConfigureAwait(false);
                            }
                        }

                        break;
                    }

                    // Any matched form produced a response, so the request ends here.
                    if (serverResponse != null)
                    {
                        await Respond(serverResponse, context.Response).ConfigureAwait(false);
                        return;
                    }

                    // Example: "/workflow/Order/123" gives schemeCode "Order" and id "123". Plain
                    // "/workflow" leaves both null.
                    if (path.StartsWith(WorkflowUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        string schemeCode = null;
                        string id = null;
                        if (path.Length > WorkflowUrl.Length + 1)
                        {
                            var parts = path.Substring(WorkflowUrl.Length + 1).Split('/');
                            if (parts.Length > 0)
                                schemeCode = parts[0];
                            if (parts.Length > 1)
                                id = parts[1];
                        }

                        // Without "dataonly" the workflow controller handles the request. With it,
                        // the scheme's form is looked up and answered like a form data request.
                        if (!isDataRequest)
                        {
                            _serverRuntime.WorkflowRuntime.Logger?.Debug(
                                "FormManager {Method} {schemeCode} {Id} ({QueryString}): {RemoteIpAddress}",
                                context.Request.Method, schemeCode, id, context.Request.QueryString, context.Connection.RemoteIpAddress);
                            serverResponse = await WorkflowController.ProcessingAsync(_serverRuntime,
                                new RequestOptions
                                {
                                    Name = schemeCode,
                                    Id = id,
                                    Command = parameters.ContainsKey("command") ? parameters["command"] : null,
                                    Method = context.Request.Method,
                                    Parameters = parameters,
                                    FileStream = fileStream,
                                    UserId = context.User.GetIdentity()
                                }, context.User, isTemplateRequest, embedded).ConfigureAwait(false);
                        }
                        else
                        {
                            var scheme = await DatabaseOperations.GetSchemeAsync(_serverRuntime.WorkflowRuntime, schemeCode).ConfigureAwait(false);
                            // An unknown scheme throws, which the outer catch turns into a 500
                            // answer.
                            if (scheme == null)
                                throw new Exception($"The scheme {schemeCode} is not found!");

                            var formName = FormOperations.GetFormName(scheme);
                            var result = await GetResultFormDataAsync(new RequestOptions
                            {
                                Name = formName,
                                Id = id,
                                Method = context.Request.Method,
                                Parameters = parameters,
                                FileStream = fileStream,
                                UserId = context.User.GetIdentity()
                            }, context.User).ConfigureAwait(false);

                            serverResponse = new JsonServerResponse(result, "application/json");
                        }
                    }
                    else if (path.StartsWith(FlowUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        string flow = null;
                        string id = null;
                        if (path.Length > FlowUrl.Length + 1)
                        {
                            var parts = path.Substring(FlowUrl.Length + 1).Split('/');
                            if (parts.Length > 0)
                                flow = parts[0];
                            if (parts.Length > 1)
                                id = parts[1];
                        }

                        _serverRuntime.WorkflowRuntime.Logger?.Debug(
                            "FormManager {Method} {Flow} {Id} ({QueryString}): {RemoteIpAddress}",
                            context.Request.Method, flow, id, context.Request.QueryString, context.Connection.RemoteIpAddress);
                        // Same name and id parsing as the workflow branch, with the "command"
                        // parameter taken from the merged parameters.
                        serverResponse = await FlowController.ProcessingAsync(_serverRuntime, new RequestOptions
                        {
                            Name = flow,
                            Id = id,
                            Command = parameters.ContainsKey("command") ? parameters["command"] : null,
                            Method = context.Request.Method,
                            Parameters = parameters,
                            FileStream = fileStream,
                            UserId = context.User.GetIdentity()
                        }, context.User, isTemplateRequest, embedded).ConfigureAwait(false);
                    }
                    else if (path.StartsWith(DataUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        string type = null;
                        string id = null;
                        if (path.Length > DataUrl.Length + 1)
                        {
                            var parts = path.Substring(DataUrl.Length + 1).Split('/');
                            if (parts.Length > 0)
                                type = parts[0];
                            if (parts.Length > 1)
                                id = parts[1];
                        }

                        _serverRuntime.WorkflowRuntime.Logger?.Debug(
                            "FormManager {Method} {Type} {Id} ({QueryString}): {RemoteIpAddress}",
                            context.Request.Method, type, id, context.Request.QueryString, context.Connection.RemoteIpAddress);
                        // Only type and id reach the data controller; the merged parameters are
                        // not passed.
                        serverResponse = await DataController.ProcessingAsync(_serverRuntime, context.User, type, id).ConfigureAwait(false);
                    }
                    else if (path.StartsWith(UserUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        string operation = null;
                        string id = null;
                        // DataUrl and UserUrl both have five characters, so the offset matches
                        // UserUrl. Example: "/user/get/7" gives operation "get" and id "7".
                        if (path.Length > DataUrl.Length + 1)
                        {
                            var parts = path.Substring(DataUrl.Length + 1).Split('/');
                            if (parts.Length > 0)
                                operation = parts[0];
                            if (parts.Length > 1)
                                id = parts[1];
                        }

                        _serverRuntime.WorkflowRuntime.Logger?.Debug(
                            "FormManager {Method} {Operation} {Id} ({QueryString}): {RemoteIpAddress}",
                            context.Request.Method, operation, id, context.Request.QueryString, context.Connection.RemoteIpAddress);
                        serverResponse = await UserController.ProcessingAsync(_serverRuntime, context.User, operation, id, parameters).ConfigureAwait(false);
                    }
                    else if (path.StartsWith(RenewUrl, StringComparison.OrdinalIgnoreCase) ||
                             path.StartsWith(MonitorUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        var oidcPage = path.StartsWith(RenewUrl, StringComparison.OrdinalIgnoreCase) ? RenewUrl : MonitorUrl;
                        // The Referer header is passed as the page's origin. A missing header
                        // gives an empty string.
                        serverResponse = await GetOidcClientPageAsync(oidcPage, context.Request.Headers["Referer"].ToString()).ConfigureAwait(false);
                    }
                    else if (Path.GetFileName(path) == "logo.svg")
                    {
                        serverResponse = await HttpRequestsProcessor.GetFrontendLogoResponseAsync(_serverRuntime.ServerSettings.FrontendFolder).ConfigureAwait(false);
                    }
                    else
                    {
                        var folder = _serverRuntime.ServerSettings.FrontendFolder;
                        // Static files are served from the frontend folder, with
                        // ReplaceContentAsync rewriting their content.
                        serverResponse = await ServerResponse(context, folder, embedded).ConfigureAwait(false);
                        // Unless the response already sets caching, it is marked public for
                        // 31104000 seconds, which is 360 days. Respond then skips its no-cache
                        // default.
                        if (!serverResponse.Headers.ContainsKey("Cache-Control"))
                            serverResponse.Headers.Add("Cache-Control", "public,max-age=31104000");
                    }

                    await Respond(serverResponse, context.Response).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Any exception is logged, and the client gets a plain "Internal server error"
                    // text with status 500.
                    _serverRuntime.LogException(ex);
                    context.Response.Clear();
                    var error = "Internal server error";
                    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                    await context.Response.WriteAsync(error, Encoding.UTF8).ConfigureAwait(false);
                }
            });
        });
    }

    /// <summary>
    /// Binds the request's embedded flag into the content rewriter used by the static file
    /// processor.
    /// </summary>
    private async Task<ServerResponse> ServerResponse(
        HttpContext context, string folder, bool embedded)
    {
        return await HttpRequestsProcessor.BackEndProcessing(
            context.Request,
            folder,
            _serverRuntime.WorkflowRuntime,
            (fileName, stream) => ReplaceContentAsync(fileName,stream,embedded)).ConfigureAwait(false);
    }

    public async Task<Stream> ReplaceContentAsync(string fileName, Stream stream, bool embedded)
    {
        // The extension comparison is case-sensitive, so only ".html" pages are parsed by
        // FormOperations and returned as a new stream built from the rewritten HTML.
        var extension = Path.GetExtension(fileName);
        if (extension == ".html")
        {
            var doc = await FormOperations.ProcessingHtmlPageAsync(_serverRuntime, stream, embedded).ConfigureAwait(false);
            try
            {
                return FormOperations.GenerateStreamFromString(doc.ToHtml());
            }
            finally
            {
                doc?.Dispose();
            }
        }

        var fn = Path.GetFileName(fileName);
        // The stylesheet is rewritten only when at least one colour is configured. Otherwise, like
        // every other file, the original stream is returned unchanged.
        if (fn == "wfs-frontend.min.css" && (Customization.IsPrimaryColorExist() || Customization.IsBackgroundColorExist()))
        {
            return await HttpRequestsProcessor.StreamTextProcessingAsync(stream, body =>
            {
                if (Customization.IsPrimaryColorExist())
                {
                    // Literal, case-sensitive text replacement of every occurrence in the
                    // stylesheet.
                    body = body.Replace("#6fb048", Customization.PrimaryColor);
                }

                if (Customization.IsBackgroundColorExist())
                {
                    body = body.Replace("backgroundColor", Customization.BackgroundColor);
                }

                return body;
            });
        }

        return stream;
    }

    /// <summary>
    /// Handles form data requests and always returns serialized JSON. Failures of validation or
    /// authorization become {success=false, message} objects instead of exceptions.
    /// </summary>
    public async Task<string> GetResultFormDataAsync(RequestOptions options, ClaimsPrincipal user)
    {
        var form = await FormOperations.GetFormAsync(_serverRuntime, options.Name).ConfigureAwait(false);
        object data;
        // Only an exact "DELETE" method takes this branch, because the InvariantCulture comparison
        // is case-sensitive.
        if (options.Method.Equals("DELETE", StringComparison.InvariantCulture))
        {
            var id = options.GetParameter("processid");
            // The process is loaded before authorization because AuthorizeDelete needs it. A
            // non-GUID id is echoed back in the message.
            if (Guid.TryParse(id, out Guid processId))
            {
                var process = await _serverRuntime.WorkflowRuntime.GetProcessInstanceAndFillProcessParametersAsync(processId).ConfigureAwait(false);
                if (!Authorization.AuthorizeDelete(user, form, this, process))
                {
                    data = new {success = false, message = "Access denied"};
                }
                else
                {
                    data = await WorkflowController.DeleteInstanceAsync(_serverRuntime.WorkflowRuntime, processId, options.UserId, form).ConfigureAwait(false);
                }
            }
            else
            {
                data = new {success = false, message = "The id parameter (" + id + ") should be GUID!"};
            }
        }
        else
        {
            var operation = options.GetOperation();
            // Without an operation the request lists the form's instances, subject to a view
            // check.
            if (string.IsNullOrEmpty(operation))
            {
                if (!Authorization.AuthorizeView(user, form, this))
                {
                    data = new {success = false, message = "Access denied"};
                }
                else
                {
                    data = await DataController.GetInstancesAsync(_serverRuntime, form, options.Parameters, options.UserId).ConfigureAwait(false);
                }
            }
            else
            {
                if (operation.Equals("executecommand", StringComparison.InvariantCultureIgnoreCase))
                {
                    var id = options.GetParameter("id");
                    var command = options.GetParameter("command");
                    if (Guid.TryParse(id, out Guid processId))
                    {
                        // The command must be among those available to this user for the process.
                        // Its name is compared case-sensitively, and the first match is taken.
                        var availableCommands = await _serverRuntime.WorkflowRuntime.GetAvailableCommandsAsync(processId, options.UserId).ConfigureAwait(false);
                        var cmd = availableCommands.Where(c => c.CommandName == command).FirstOrDefault();
                        if (cmd != null)
                        {
                            var process = await _serverRuntime.WorkflowRuntime.GetProcessInstanceAndFillProcessParametersAsync(processId).ConfigureAwait(false);
                            // Edit rights are checked only after the command is found, so an
                            // unknown command reports "not found" even to an unauthorized user.
                            if (!Authorization.AuthorizeEdit(user, form, this, process))
                            {
                                data = new {success = false, message = "Access denied"};
                            }
                            else
                            {
                                await _serverRuntime.WorkflowRuntime.ExecuteCommandAsync(cmd, options.UserId).ConfigureAwait(false);
                                data = new {success = true};
                            }
                        }
                        else
                        {
                            data = new {success = false, message = "The command " + command + " is not found!"};
                        }
                    }
                    else
                    {
                        data = new {success = false, message = "The id parameter (" + id + ") should be GUID!"};
                    }
                }
                else
                {
                    // Any operation other than "executecommand" is rejected.
                    data = new {success = false, message = "The operation is not found!"};
                }
            }
        }

        return JsonConvert.SerializeObject(data);
    }

    public string GetDefaultRedirectUrl(HttpContext httpContext)
    {
        if (string.IsNullOrWhiteSpace(_serverRuntime.ServerSettings.FrontendUrl))
        {
            return $"{httpContext.Request.Scheme}://{httpContext.Request.Host.Host}:{Port}";
        }

        return _serverRuntime.ServerSettings.FrontendUrl;
    }

    /// <summary>
    /// Copies the response headers except Content-Type, which is applied through ContentType. It
    /// then sets the status and adds no-cache to non-file responses that set no caching.
    /// </summary>
    public static async Task Respond(ServerResponse serverResponse, HttpResponse httpResponse)
    {
        foreach (var additionalResponseHeader in serverResponse.Headers.Where(r => r.Key != "Content-Type"))
        {
            httpResponse.Headers.Append(additionalResponseHeader.Key, additionalResponseHeader.Value);
        }

        if (serverResponse.Headers.ContainsKey("Content-Type"))
        {
            httpResponse.ContentType = serverResponse.Headers["Content-Type"];
        }

        httpResponse.StatusCode = serverResponse.StatusCode;
        // Headers are copied before this check, so a Cache-Control header set by the static branch
        // suppresses the no-cache default.
        if (serverResponse is not FileServerResponse && !httpResponse.Headers.ContainsKey("Cache-Control"))
            httpResponse.Headers.Append("Cache-Control", "no-cache");
        // The response body stream is disposed once the content has been written.
        using var output = httpResponse.Body;
        await serverResponse.WriteStream(output).ConfigureAwait(false);
    }
}
