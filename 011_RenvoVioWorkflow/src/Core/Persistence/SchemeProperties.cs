/*
 * Per-scheme metadata that SchemeFilePersistence stores as the values of its JSON settings
 * dictionary, keyed by scheme code.
 */
using System.Collections.Generic;
namespace RenvoVio.Workflow.Core.Persistence
{
    class SchemeProperties
    {
        public bool CanBeInlined {
            get;
            set;
        }

        public List<string> InlinedSchemes { get; set; }

        public List<string> Tags { get; set; }
    }
}
