using System;

namespace RenvoVio.WorkflowServer.Faults
{
    /// <summary>
    /// The exception that is thrown when the user tenantId does not match the parameter
    /// </summary>
    public class UserTenantIdAssertException : Exception
    {
        /// <summary>
        /// Raised when a non-blank tenantId differs from the user's tenantId.
        /// </summary>
        public UserTenantIdAssertException() : base("If the tenantId parameter is not null or white space, then the tenantId parameter and the user tenantId must be equal.") { }
    }
}
