using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Everything needed to create a process instance. Initial parameters are persisted only when
    /// their names are listed in Persist; the others are given to the new process for its first
    /// execution only.
    /// </summary>
    public class CreateInstanceParams
    {
        private Dictionary<string, object> _initialProcessParameters;
        private List<string> _persist;

        public CreateInstanceParams(string schemeCode, Guid processId)
        {
            SchemeCode = schemeCode;
            ProcessId = processId;
        }

        public string SchemeCode { get; }

        public Guid ProcessId { get; }

        public string IdentityId { get; init; }

        public string ImpersonatedIdentityId { get; init; }

        public string TenantId { get; init; }

        public string CalendarName { get; init; }

        /// <summary>
        /// Initial values of process parameters, keyed by parameter name. May be null.
        /// </summary>
        public Dictionary<string, object> InitialProcessParameters
        {
            get => _initialProcessParameters;
            init => _initialProcessParameters = value;
        }

        /// <summary>
        /// Names of the initial parameters that are stored with the process. May be null.
        /// </summary>
        public List<string> Persist
        {
            get => _persist;
            init => _persist = value;
        }

        /// <summary>
        /// Adds or replaces an initial parameter that is stored with the process.
        /// </summary>
        public void AddPersistentParameter(string name, object value)
        {
            AddParameter(name, value);

            _persist ??= new List<string>();
            if (!_persist.Contains(name))
                _persist.Add(name);
        }

        /// <summary>
        /// Adds or replaces an initial parameter that is only passed to the first execution of the
        /// process. A name added as persistent before becomes temporary.
        /// </summary>
        public void AddTemporaryParameter(string name, object value)
        {
            AddParameter(name, value);
            _persist?.RemoveAll(p => p == name);
        }

        private void AddParameter(string name, object value)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Can't be null or empty", nameof(name));

            _initialProcessParameters ??= new Dictionary<string, object>();
            _initialProcessParameters[name] = value;
        }
    }
}
