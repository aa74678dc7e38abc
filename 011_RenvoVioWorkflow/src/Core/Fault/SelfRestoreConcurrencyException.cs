using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when another runtime changed the process lock during a self restore.
    /// </summary>
    public class SelfRestoreConcurrencyException : Exception
    {
        public SelfRestoreConcurrencyException() : base("Lock was changed during self restore attempt.")
        {
        }
    }
}
