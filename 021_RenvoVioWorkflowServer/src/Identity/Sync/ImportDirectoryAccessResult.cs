/*
 * Wraps the user import counts returned by DirectoryAccessSync.ImportAsync.
 */
namespace RenvoVio.WorkflowServer.Identity.Sync
{
    public class ImportDirectoryAccessResult
    {
        public ImportDirectoryAccessUserResult UserResult { get; set; }
    }
}
