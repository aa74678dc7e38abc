using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.Api;
using RenvoVio.Workflow.Api.Mongo;
using RenvoVio.Workflow.Api.Mssql;
using RenvoVio.Workflow.Api.Mysql;
using RenvoVio.Workflow.Api.Options;
using RenvoVio.Workflow.Api.Oracle;
using RenvoVio.Workflow.Api.Postgres;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.Workflow.RealTimeTrackingPlugin;
using RenvoVio.WorkflowServer.BackgoundTasks;
using RenvoVio.WorkflowServer.Services.Cors;

namespace RenvoVio.WorkflowServer
{
    /// <summary>
    /// Service registrations of the server's web host; the request pipeline itself is
    /// HttpRequestsProcessor.SubscribeProcessing.
    /// </summary>
    public static class StartupServerExtensions
    {
        /// <summary>
        /// The hubs, the hosted services and the OpenIddict handlers resolve the server runtime from DI.
        /// </summary>
        public static IWebHostBuilder RegisterWorkflowServerRuntime(this IWebHostBuilder builder, WorkflowServerRuntime runtime)
        {
            return builder.ConfigureServices(services => services.AddSingleton(runtime));
        }

        /// <summary>
        /// The CORS policy is read from the runtime's CorsManager on each request, so changes made in
        /// the admin panel apply without a restart.
        /// </summary>
        public static IWebHostBuilder ConfigureCorsServices(this IWebHostBuilder builder, WorkflowServerRuntime runtime)
        {
            return builder.ConfigureServices(services =>
            {
                services.AddCors();
                if (runtime.CorsManager != null)
                {
                    services.AddSingleton<ICorsPolicyProvider>(new CorsPolicyProvider(runtime.CorsManager));
                }
            });
        }

        public static IWebHostBuilder ConfigureCompression(this IWebHostBuilder builder, WorkflowServerRuntime runtime)
        {
            return builder.ConfigureServices(services => services.AddResponseCompression(options => options.EnableForHttps = true));
        }

        /// <summary>
        /// SignalR for the metadata and autocomplete hubs, and the real-time tracking hub with its notifier.
        /// </summary>
        public static IWebHostBuilder ConfigureSignalR(this IWebHostBuilder builder, WorkflowServerRuntime runtime)
        {
            return builder.ConfigureServices(services =>
            {
                services.AddSignalR();
                services.AddRealTimeTracking();
            });
        }

        public static IWebHostBuilder ConfigureHostedServices(this IWebHostBuilder builder)
        {
            return builder.ConfigureServices(services => services.AddHostedService<UpdateDashboardHostedService>());
        }

        /// <summary>
        /// OpenIddict refuses to start without signing and encryption keys; when OpenIddict has no
        /// certificate of its own, it signs with the server's HTTPS certificate, which the bearer check
        /// validates with, and with ephemeral keys (lost on restart) where there is none.
        /// </summary>
        public static IWebHostBuilder ConfigureOpenIddictKeys(this IWebHostBuilder builder, WorkflowServerRuntime runtime)
        {
            var settings = runtime.ServerSettings;
            if (settings.DisableOpenIddictServer || !string.IsNullOrWhiteSpace(settings.OpenIddictServerSettings?.CertificateFile))
                return builder;

            return builder.ConfigureServices(services => services.AddOpenIddict().AddServer(options =>
            {
                if (!string.IsNullOrWhiteSpace(settings.CertificateFile) && File.Exists(settings.CertificateFile))
                {
                    var certificate = new X509Certificate2(settings.CertificateFile, settings.CertificatePassword);
                    options.AddSigningCertificate(certificate).AddEncryptionCertificate(certificate).DisableAccessTokenEncryption();
                    return;
                }

                options.AddEphemeralEncryptionKey();
                options.AddEphemeralSigningKey().DisableAccessTokenEncryption();
            }));
        }

        /// <summary>
        /// The Workflow API (/workflow-api/...) over the server's own runtime: its data provider is
        /// the one of the runtime's persistence provider, and the runtime is registered as the
        /// default tenant once the API's tenant registry has started.
        /// </summary>
        public static IWebHostBuilder ConfigureWorkflowApi(this IWebHostBuilder builder, WorkflowServerRuntime runtime)
        {
            var settings = runtime.ServerSettings.WorkflowApi ?? new DB.WorkflowApi();

            return builder.ConfigureServices(services =>
            {
                services.AddWorkflowApi(options => options.BasePath = settings.BasePath);

                switch (runtime.WorkflowRuntime.PersistenceProvider)
                {
                    case PostgreSQLProvider:
                        services.AddWorkflowApiPostgres();
                        break;
                    case MSSQLProvider:
                        services.AddWorkflowApiMssql();
                        break;
                    case MySQLProvider:
                        services.AddWorkflowApiMysql();
                        break;
                    case OracleProvider:
                        services.AddWorkflowApiOracle();
                        break;
                    case MongoDBProvider:
                        services.AddWorkflowApiMongo();
                        break;
                }

                // Tokens of the server's OpenIddict carry the Workflow API permissions claim.
                services.AddWorkflowApiSecurity(options =>
                {
                    options.DisableSecurity = settings.DisableSecurity;
                    options.SecurityScheme = "WorkflowServer";
                });

                services.AddHostedService(provider => new WorkflowApiTenantHostedService(runtime,
                    provider.GetRequiredService<IWorkflowTenantFactory>(), provider.GetRequiredService<IWorkflowTenantRegistry>()));
            });
        }

        /// <summary>
        /// HTTPS listens through Kestrel with the configured certificate; plain HTTP uses UseUrls(info.ToUrl()).
        /// </summary>
        public static Action<KestrelServerOptions> GetKestrelOptionsForHttps(ServerSettings wsparams, UrlInfo info)
        {
            if (!info.IsHttps)
                return option =>
                {
                };

            return options =>
            {
                if (info.ForAllIPs)
                {
                    options.Listen(IPAddress.Any, info.Port,
                        listenOptions => { listenOptions.UseHttps(wsparams.CertificateFile, wsparams.CertificatePassword); });
                }
                else if (info.IsLocalhost)
                {
                    options.Listen(IPAddress.Loopback, info.Port,
                        listenOptions => { listenOptions.UseHttps(wsparams.CertificateFile, wsparams.CertificatePassword); });
                }
                else
                {
                    options.Listen(info.Address, info.Port,
                        listenOptions => { listenOptions.UseHttps(wsparams.CertificateFile, wsparams.CertificatePassword); });
                }
            };
        }

        /// <summary>
        /// The listening address with the port of info (which a caller may have changed); a "*" host stays "*".
        /// </summary>
        public static string ToUrl(this UrlInfo info)
        {
            var scheme = info.IsHttps ? "https" : "http";
            string host;
            if (info.ForAllIPs)
                host = "*";
            else if (info.IsLocalhost)
                host = "localhost";
            else if (info.Address != null)
                host = info.Address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{info.Address}]" : info.Address.ToString();
            else
                host = new Uri(info.Raw, UriKind.Absolute).Host;

            return $"{scheme}://{host}:{info.Port}";
        }

        /// <summary>
        /// Takes the client address and scheme from a reverse proxy's forwarded headers, trusting the
        /// proxies and networks of ServerSettings.ProxySettings.
        /// </summary>
        public static IApplicationBuilder ConfigureForwardHeaders(this IApplicationBuilder app, WorkflowServerRuntime runtime)
        {
            var proxySettings = runtime.ServerSettings.ProxySettings ?? new ProxySettings();
            if (!proxySettings.Enabled)
                return app;

            var options = new ForwardedHeadersOptions
            {
                ForwardedHeaders = proxySettings.Headers.Aggregate(ForwardedHeaders.None, (all, header) => all | header)
            };

            foreach (var network in proxySettings.KnownNetworks)
            {
                options.KnownIPNetworks.Add(System.Net.IPNetwork.Parse(network));
            }

            foreach (var proxy in proxySettings.KnownProxies)
            {
                options.KnownProxies.Add(IPAddress.Parse(proxy));
            }

            return app.UseForwardedHeaders(options);
        }
    }
}
