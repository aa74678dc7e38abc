/*
 * Plain data carrier pairing a scheme code and its scheme text with its inlinable flag, inlined
 * scheme codes and tags.
 */
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Persistence
{
    public class SchemeItem
    {
        public string Code { get; set; }

        public string Scheme { get; set; }

        public bool CanBeInlined {
            get;
            set;
        }

        public List<string> InlinedSchemes { get; set; }

        public List<string> Tags { get; set; }
    }
}
