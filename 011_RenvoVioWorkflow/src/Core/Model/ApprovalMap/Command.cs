/*
 * Record of a named command issued by an identity at a given time; ProcessId is Guid.Empty when
 * processId is omitted.
 */
using System;

namespace RenvoVio.Workflow.Core.Model.ApprovalMap
{
    public class Command
    {
        public string Name { get; set; }
        public DateTime DateTime { get; set; }
        public Guid ProcessId { get; set; }
        public string IdentityId { get; set; }

        private Command()
        {
        }

        public Command(string name, string identityId, DateTime dateTime, Guid processId = default)
        {
            Name = name;
            DateTime = dateTime;
            IdentityId = identityId;
            ProcessId = processId;
        }
    }
}
