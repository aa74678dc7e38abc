using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised by a persistence provider when a query fails. RetryExtensions retries the query only if IsRetryAllowed is set.
    /// </summary>
    public class PersistenceProviderQueryException : Exception
    {
        public bool IsRetryAllowed { get; init; }
    }
}
