/*
 * Counters filled during a directory import. Returned is the number of directory users, and
 * DuplicateCredentials lists the logins skipped as duplicates.
 */
using System.Collections.Generic;

namespace RenvoVio.WorkflowServer.Identity.Sync
{
    public class ImportDirectoryAccessUserResult
    { 
        public int Added { get; set; }
        public int Locked { get; set; }
        public int Updated { get; set; }
        public int Returned { get; set; }
        public List<string> DuplicateCredentials { get; set; } = new List<string>();
    }
}
