using System;

namespace RenvoVio.WorkflowServer.Faults
{
    /// <summary>
    ///  The exception that is thrown when the workflow processTenantId does not match the parameter
    /// </summary>
    public class TenantIdAssertException: Exception
    {
        /// <summary>
        /// Raised when a given tenant id, or an asserted null one, differs from the process
        /// instance TenantId.
        /// </summary>
        public TenantIdAssertException(): base("If the tenantId parameter is not null or white space, or if the value of the AssertNullTenantId parameter is true, then the tenantId parameter and the process instance TenantId must be equal." +
                                               "An empty or whitespace TenantId is set to null."){}
    }
}
