/*
 * Wraps the user import counts that DirectoryAccessSync.ImportAsync returns.
 */
namespace RenvoVio.WorkflowServer.OpenIddict.Sync
{
    public class ImportDirectoryAccessResult
    {
        public ImportDirectoryAccessUserResult UserResult { get; set; }
    }
}
