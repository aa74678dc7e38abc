/*
 * Bundles five file providers into one workflow plugin. Each provider is created as a public field
 * and registered in the inherited Providers map under its ProvidersFilePlugin key, so callers can
 * reach it through the field or by key.
 */
using RenvoVio.Workflow.Core.Runtime;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;
using RenvoVio.Workflow.Plugins.FilesPlugin;
using RenvoVio.Workflow.Plugins.FilesPlugin.CompressProvider;
using RenvoVio.Workflow.Plugins.FilesPlugin.DirectoryProvider;
using RenvoVio.Workflow.Plugins.FilesPlugin.FileProvider;
using RenvoVio.Workflow.Plugins.FilesPlugin.FTPProvider;
using RenvoVio.Workflow.Plugins.FilesPlugin.ListFilesProvider;

namespace RenvoVio.Workflow.Plugins
{
    public class FilePlugin : ProviderProviders<ProvidersFilePlugin>, IWorkflowPlugin
    {
        public string Name { get; protected set; } = "FilePlugin";

        /// <summary>
        /// OrdinalIgnoreCase makes "Path" and "path" the same key, so a second Add that differs
        /// only in case collides with the first.
        /// </summary>
        public Dictionary<string, string> PluginSettings { get; protected set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public FileProvider FileProvider = new FileProvider();
        public ListFilesProvider ListFilesProvider = new ListFilesProvider();
        public DirectoryProvider DirectoryProvider = new DirectoryProvider();
        public CompressProvider CompressProvider = new CompressProvider();
        public FTPProvider FTPProvider = new FTPProvider();

        public FilePlugin()
        {
            // Field initializers run before this body, so each field already holds its instance
            // here. The map keeps that same object, and reassigning a field later does not change
            // the registered entry.
            Providers.Add(ProvidersFilePlugin.FileProvider, FileProvider);
            Providers.Add(ProvidersFilePlugin.ListFilesProvider, ListFilesProvider);
            Providers.Add(ProvidersFilePlugin.DirectoryProvider, DirectoryProvider);
            Providers.Add(ProvidersFilePlugin.CompressProvider, CompressProvider);
            Providers.Add(ProvidersFilePlugin.FTPProvider, FTPProvider);
        }

        public void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null)
        {
        }

        public async Task OnRuntimeStartAsync(WorkflowRuntime runtime)
        {
        }
    }
}
