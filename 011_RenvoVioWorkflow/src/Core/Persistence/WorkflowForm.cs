/*
 * Plain data record for a stored workflow form: identity, name, version number, creation and
 * update times, definition text, an integer Lock value and tenant id.
 */
using System;

namespace RenvoVio.Workflow.Core.Persistence
{
    public class WorkflowForm
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public int Version { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime UpdatedDate { get; set; }

        public string Definition { get; set; }

        public int Lock { get; set; }

        public string TenantId { get; set; }
    }
}
