using System;
using System.Threading;
using RenvoVio.Workflow.Core.Fault;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Restricts the processes that can be loaded to one tenant. While a context is open, in the
    /// current asynchronous flow, a process of another tenant is treated as not found. Contexts
    /// nest; disposing one restores the context that was open before it. Outside a context every
    /// tenant is accepted.
    /// </summary>
    public sealed class ProcessTenantValidationContext : IDisposable
    {
        private static readonly AsyncLocal<ProcessTenantValidationContext> _current = new AsyncLocal<ProcessTenantValidationContext>();

        private readonly ProcessTenantValidationContext _previous;
        private bool _disposed;

        /// <param name="tenantId">Tenant whose processes may be loaded; null or empty means the
        /// processes without a tenant</param>
        public ProcessTenantValidationContext(string tenantId)
        {
            TenantId = string.IsNullOrEmpty(tenantId) ? null : tenantId;
            _previous = _current.Value;
            _current.Value = this;
        }

        public string TenantId { get; }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            // Only the innermost context restores its predecessor; disposing out of order leaves
            // the current context in place.
            if (ReferenceEquals(_current.Value, this))
                _current.Value = _previous;
        }

        /// <summary>
        /// Throws ProcessNotFoundException when a context is open and the process belongs to
        /// another tenant. Tenant ids are compared ordinally; null and empty are the same.
        /// </summary>
        public static void AssertTenant(Guid processId, string tenantId)
        {
            var context = _current.Value;
            if (context == null)
                return;

            var processTenantId = string.IsNullOrEmpty(tenantId) ? null : tenantId;
            if (!string.Equals(context.TenantId, processTenantId, StringComparison.Ordinal))
                throw new ProcessNotFoundException();
        }
    }
}
