/*
 * Records which entries were saved and which were deleted for one named item.
 */
using System.Collections.Generic;

namespace RenvoVio.WorkflowServer.Persistence
{
    public class LogPersistence
    {
        public string Name { get; set; }
        public List<string> Saved { get; set; }
        public List<string> Deleted { get; set; }
        public LogPersistence(string name, List<string> saved, List<string> deleted)
        {
            Name = name;
            // Null arguments become empty lists, so Saved and Deleted are non-null after
            // construction.
            Saved = saved ?? new List<string>();
            Deleted = deleted ?? new List<string>();
        }
    }
}
