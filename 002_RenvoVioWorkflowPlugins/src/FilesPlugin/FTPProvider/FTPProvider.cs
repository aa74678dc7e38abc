/*
 * Groups a remote directory provider and a remote file provider under one provider. Each field's
 * instance is registered in the inherited Providers map under a ProvidersSFTPProvider key, so both
 * can be reached by key or by field.
 */
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;
using RenvoVio.Workflow.Plugins.FilesPlugin.SFTPProvider.DirectoryFTPProvider;
using RenvoVio.Workflow.Plugins.FilesPlugin.SFTPProvider.FileFTPProvider;

namespace RenvoVio.Workflow.Plugins.FilesPlugin.FTPProvider
{
    public class FTPProvider : ProviderProviders<ProvidersSFTPProvider>
    {
        public DirectoryFTPProvider DirectoryFTPProvider = new DirectoryFTPProvider();
        public FileFTPProvider FileFTPProvider = new FileFTPProvider();
        
        public FTPProvider()
        {
            Providers.Add(ProvidersSFTPProvider.DirectoryFTPProvider, DirectoryFTPProvider);
            Providers.Add(ProvidersSFTPProvider.FileFTPProvider, FileFTPProvider);
        }
    }
}
