/*
 * Collects the server's state and settings into one object: license, code actions and their
 * errors, per-key process counts, workflow schemes, logging, CORS, plugin, security, multi-server
 * and single-server, LDAP and OpenIddict settings. Every member is a plain field or property, so
 * filling it and reading it are left to other code.
 */
using RenvoVio.Logging;
using RenvoVio.Workflow.Core.Runtime.Settings;
using RenvoVio.WorkflowServer.OpenIddict;
using RenvoVio.WorkflowServer.OpenIddict.IdentityDataProvider;

namespace RenvoVio.WorkflowServer.Model
{
    public class Metadata
    {
        public LicenseInfo LicenseInfo;
        public List<CodeAction> CodeActions;
        public Dictionary<Byte, long> ProcessCount { get; set; }
        public List<WorkflowScheme> Workflow;
        public Dictionary<string, object> AdditionalParams { get; set; }
        public List<Settings> Settings { get; set; }
        public IDictionary<string, string> CodeActionErrors { get; set; }
        public LoggerConfig LoggerSettings { get; set; }
        public bool UseEventLog { get; set; }
        public CorsSettings CorsSettings { get; set; }
        /// <summary>
        /// Only code in the same assembly can set the plugin and security settings.
        /// </summary>
        public List<Plugin> PluginsSettings { get; internal set; }
        public Security SecuritySettings { get; internal set; }
        public MultiServerSettings MultiServerSettings { get; set; }
        public SingleServerSettings SingleServerSettings { get; set; }
        public ConfigurationSettings ConfigurationSettings { get; set; }
        public IEnumerable<ExternalLoginProviderInfo> ExternalLoginProviders { get; set; }
        public LDAPConf LdapSettings { get; set; }
        public OpenIddictServerSettings OpenIddictServerSettings { get; set; }
    }
}
