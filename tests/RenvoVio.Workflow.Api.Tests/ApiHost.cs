using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenvoVio.Workflow.Api.Options;
using RenvoVio.Workflow.Api.Postgres;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.PostgreSQL.Tests;

namespace RenvoVio.Workflow.Api.Tests;

/// <summary>
/// An in-process web host with the Workflow API registered as a server does it (AddWorkflowApi,
/// AddWorkflowApiTenants, MapWorkflowApi): one single-tenant runtime on the fixture's PostgreSQL
/// schema, started by the host and shut down with it.
/// </summary>
internal sealed class ApiHost : IAsyncDisposable
{
    public const string PermissionsHeader = "Test-Workflow-Api-Permissions";

    private readonly WebApplication _app;

    private ApiHost(WebApplication app)
    {
        _app = app;
        Client = app.GetTestClient();
    }

    public HttpClient Client { get; }

    public IServiceProvider Services => _app.Services;

    /// <param name="secured">Adds AddWorkflowApiSecurity over a test scheme that takes the
    /// permissions claim value from the PermissionsHeader request header.</param>
    /// <param name="configureRuntime">Runs on the tenant's runtime before it starts.</param>
    /// <param name="tenantIds">Ids of the tenant; by default the single-tenant id "".</param>
    public static async Task<ApiHost> StartAsync(PostgresFixture fixture, bool secured = false, string[] tenantIds = null,
        Action<WorkflowRuntime> configureRuntime = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Logging.ClearProviders();
        builder.Services.AddWorkflowApi();
        builder.Services.AddWorkflowApiPostgres();
        builder.Services.AddWorkflowApiTenants(new WorkflowTenantCreationOptions
        {
            TenantIds = tenantIds ?? [""],
            ConnectionString = fixture.ConnectionString,
            DataProviderCreationOptions = { DatabaseSchema = fixture.SchemaName },
            WorkflowRuntimeCreationOptions = { RuntimeId = Guid.NewGuid(), ConfigureWorkflowRuntime = configureRuntime ?? (_ => { }) }
        });
        if (secured)
        {
            builder.Services.AddAuthentication(HeaderPermissionsHandler.Scheme)
                .AddScheme<AuthenticationSchemeOptions, HeaderPermissionsHandler>(HeaderPermissionsHandler.Scheme, null);
            builder.Services.AddWorkflowApiSecurity(options => options.SecurityScheme = HeaderPermissionsHandler.Scheme);
        }

        var app = builder.Build();
        if (secured)
        {
            app.UseAuthentication();
            app.UseAuthorization();
        }

        app.MapWorkflowApi();
        try
        {
            await app.StartAsync();
        }
        catch
        {
            await app.DisposeAsync();
            throw;
        }

        return new ApiHost(app);
    }

    public async Task<JsonElement> PostAsync(string path, object body, string permissions = null)
    {
        var response = await SendAsync(HttpMethod.Post, path, body, permissions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object body = null, string permissions = null)
    {
        var request = new HttpRequestMessage(method, "/workflow-api/" + path);
        if (body != null)
            request.Content = JsonContent.Create(body);
        if (permissions != null)
            request.Headers.Add(PermissionsHeader, permissions);
        return Client.SendAsync(request);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>
    /// Signs every request in; the permissions claim is built from the header value by the API's
    /// own IWorkflowApiPermissions, as a token issuer does.
    /// </summary>
    private sealed class HeaderPermissionsHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IWorkflowApiPermissions permissions) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        public const string Scheme = "TestPermissions";

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var identity = new ClaimsIdentity(Scheme);
            if (Request.Headers.TryGetValue(PermissionsHeader, out var value))
                identity.AddClaim(permissions.BuildClaim(value.ToString()));
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme)));
        }
    }
}
