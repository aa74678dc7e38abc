/*
 * Holds the server's configuration values and turns a listening URL string into a UrlInfo
 * description. GetUrlInfo rejects a blank URL. It swaps any "*" for a random token so that Uri can
 * parse it, and accepts only the http and https schemes. It then sorts the host into wildcard,
 * localhost, IP literal or other name. Properties without an initializer start at the type
 * default; a few start with a fixed value or a new settings object.
 */
using RenvoVio.Logging;
using RenvoVio.Workflow.FilesPlugin;
using RenvoVio.Workflow.RealTimeTrackingPlugin;
using RenvoVio.WorkflowServer.DB;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.OpenIddict;
using RenvoVio.WorkflowServer.OpenIddict.IdentityDataProvider;
using System;
using System.Net;

namespace RenvoVio.WorkflowServer
{
    public class ServerSettings
    {
        public string RuntimeId { get; set; }
        public string Provider { get; set; }
        public string ConnectionString { get; set; }
        public string Url { get; set; }
        public string AuthorityUrl { get; set; }
        public string FrontendUrl { get; set; }
        public string Database { get; set; }
        public string DbUrl { get; set; }
        public bool NoStartWorkflow { get; set; }
        public bool DisableTimeManager { get; set; }
        public string BackendFolder { get; set; }
        public string MetadataFolder { get; set; }
        public bool DisableStats { get; set; }
        public bool DeveloperMode { get; set; }
        public bool BlockMetadataChanges { get; set; }
        public bool DebugMode { get; set; }

        public string CertificateFile { get; set; }
        public string CertificatePassword { get; set; }

        public ImplicitParametersParsingType ImplicitParametersParsingType { get; set; }

        public ImplicitParametersFromCallbackServerPersistenceBehavior ImplicitParametersFromCallbackServerPersistenceBehavior { get; set; }

        public CallbackServerJsonSerialization CallbackServerJsonSerialization { get; set; }

        public bool CreateMetadata { get; set; }

        public bool IsMultiServer { get; set; }
        public string InitialScriptsFolder { get; set; }

        /// <summary>
        /// Starts at the root path, so a value is set even when configuration leaves it out.
        /// </summary>
        public string PathBase { get; set; } = "/";

        public DefaultLoggerConfig DefaultLoggerConfig { get; set; } = null;

        public DefaultLoggerConfig ExternalEventLoggerConfig { get; set; } = null;


        /// <summary>
        /// Starts at 60000 when not configured; SchemeSettingsCacheTimeout below uses the same
        /// starting value.
        /// </summary>
        public int CallBackCacheTimeout { get; set; } = 60000;

        public int SchemeSettingsCacheTimeout { get; set; } = 60000;

        public int GlobalCommandTimeout { get; set; } = 30;


        public CorsSettings DefaultCorsSettings { get; set; } = null;

        /// <summary>
        /// Starts as a new instance rather than null, unlike DefaultCorsSettings and the logger
        /// configs above.
        /// </summary>
        public WorkflowApi WorkflowApi { get; set; } = new WorkflowApi();

        public string LicensePath { get; set; }

        public string SchemaName { get; set; }

        public string RuntimeIdFile { get; set; }

        public bool DisableOpenIddictServer { get; set; }

        public ProxySettings ProxySettings { get; set; }

        public OpenIddictServerSettings OpenIddictServerSettings { get; set; }

        public bool AssertNullTenantId { get; set; }

        public string Salt { get; set; }

        public LDAPConf DefaultLDAPConfig { get; set; }

        public CacheSettings SettingsCache { get; set; } = new CacheSettings();

        public DatabaseStartupRetrySettings DatabaseStartupRetry { get; set; } = new DatabaseStartupRetrySettings();

        /// <summary>
        /// Throws on a null or blank URL, on a URL that Uri cannot parse as absolute, on a scheme
        /// other than http or https, and on an https host that is not a wildcard, localhost or an
        /// IP literal.
        /// </summary>
        public static UrlInfo GetUrlInfo(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new Exception("The url setting is not specified in configuration.");
            }

            var urlInfo = new UrlInfo { Raw = url };

            var originalUrl = url;
            // The "N" format gives 32 lowercase hex digits with no hyphens, which Uri accepts as a
            // host name in place of "*".
            var guid = Guid.NewGuid().ToString("N");
            if (originalUrl.Contains("*"))
            {
                originalUrl = originalUrl.Replace("*", guid);
            }

            var uri = new Uri(originalUrl, System.UriKind.Absolute);

            if (uri.Scheme.ToLower() == "http")
            {
                urlInfo.IsHttps = false;
            }
            else if (uri.Scheme.ToLower() == "https")
            {
                urlInfo.IsHttps = true;
            }
            else
            {
                throw new Exception($"The url scheme {uri.Scheme} is not supported");
            }

            urlInfo.Port = uri.Port;

            if (uri.Host == guid)
            {
                urlInfo.ForAllIPs = true;
            }
            else if (uri.Host == "localhost")
            {
                urlInfo.IsLocalhost = true;
            }
            else if (uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6)
            {
                urlInfo.Address = System.Net.IPAddress.Parse(uri.Host);
            }

            if (urlInfo.IsHttps && !urlInfo.ForAllIPs && urlInfo.Address == null && !urlInfo.IsLocalhost)
            {
                throw new
                    Exception($"The host {uri.Host} is not supported for https scheme. Please use IP address or *");
            }

            return urlInfo;
        }
    }

    /// <summary>
    /// Each GetUrlInfo call sets at most one of ForAllIPs, IsLocalhost and Address.
    /// </summary>
    public class UrlInfo
    {
        public bool ForAllIPs { get; set; }
        public bool IsHttps { get; set; }
        public string Raw { get; set; }
        public int Port { get; set; }
        public bool IsLocalhost { get; set; }
        /// <summary>
        /// Set only when the host is an IPv4 or IPv6 literal.
        /// </summary>
        public IPAddress? Address { get; set; }
    }
}
