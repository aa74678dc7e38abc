using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.MongoDB
{
    /// <summary>
    /// Document of "WorkflowScheme": a designer scheme, unique by Code. The lists are stored as
    /// arrays, so tags and inlined codes are matched by the server. The server keeps its scheme
    /// settings in the same documents. Named apart from the server's WorkflowScheme model, which the
    /// server files import next to this namespace.
    /// </summary>
    public class WorkflowSchemeDocument
    {
        public Guid Id { get; set; }

        public string Code { get; set; }

        public string Scheme { get; set; }

        public bool CanBeInlined { get; set; }

        public List<string> InlinedSchemes { get; set; } = new List<string>();

        public List<string> Tags { get; set; } = new List<string>();

        public string TenantId { get; set; }
    }
}
