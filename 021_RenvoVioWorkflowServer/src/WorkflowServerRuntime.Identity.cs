/*
 * Creates the directory sync and external login services on this runtime, then loads the stored
 * OpenIddict server settings and public URL. The loads block, because they run inside the
 * synchronous constructor after InitWiring has set the server tables.
 */
using RenvoVio.WorkflowServer.OpenIddict;
using RenvoVio.WorkflowServer.OpenIddict.Sync;

namespace RenvoVio.WorkflowServer
{
    public partial class WorkflowServerRuntime
    {
        public DirectoryAccessSync DirectoryAccessSync { get; set; }

        public IExternalLogonService ExternalLogonService { get; set; }

        public IExternalCredentialsProcessor ExternalCredentialsProcessor { get; set; }

        partial void InitIdentity()
        {
            DirectoryAccessSync = new DirectoryAccessSync(this);
            ExternalCredentialsProcessor = new ExternalCredentialsProcessor(this);
            ExternalLogonService = new ExternalLogonService(this);

            OpenIddictServerSettings.SynchronizeAsync(this).GetAwaiter().GetResult();
            Model.PublicUrl.SynchronizeAsync(this).GetAwaiter().GetResult();
        }
    }
}
