/*
 * Tallies one directory import: users returned, added, updated and locked, plus the logins skipped
 * as duplicate credentials.
 */
using System.Collections.Generic;

namespace RenvoVio.WorkflowServer.OpenIddict.Sync
{
    public class ImportDirectoryAccessUserResult
    {
        public List<string> DuplicateCredentials { get; set; } = new();

        public int Added { get; set; }
        public int Locked { get; set; }
        public int Updated { get; set; }
        public int Returned { get; set; }
    }
}
