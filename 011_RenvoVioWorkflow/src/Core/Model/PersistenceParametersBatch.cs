/*
 * Gathers the dirty Persistence-purpose parameters of a process instance, each converted with
 * SerializedParameter.Create, together with the process id and tenant. When nothing qualifies,
 * both factories return one shared empty instance, so callers should test IsEmpty. CommitFlags is
 * forwarded to each serialized parameter in turn.
 */
using System;
using RenvoVio.Workflow.Core.Async;
using System.Linq;
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Link;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Runtime.ParameterResolverProcessor;
using Newtonsoft.Json;

namespace RenvoVio.Workflow.Core.Model
{
    public sealed class PersistenceParametersBatch
    {
        public IReadOnlyList<SerializedParameter> Parameters { get; }
        public Guid ProcessId { get; }
        public string TenantId { get; }
        public bool IsEmpty => Parameters.Count == 0;

        /// <summary>
        /// The shared empty batch has Guid.Empty and a null tenant, and CommitFlags on it does
        /// nothing.
        /// </summary>
        private static readonly PersistenceParametersBatch _empty = new PersistenceParametersBatch(Guid.Empty, null, new List<SerializedParameter>());
        
        private PersistenceParametersBatch(Guid processId, string tenantId, List<SerializedParameter> parameters)
        {
            ProcessId = processId;
            TenantId = tenantId;
            // Wrapped read-only; the constructor is private and both factories pass in lists built
            // just for this batch.
            Parameters = parameters.AsReadOnly();
        }

        public void CommitFlags()
        {
            foreach (var parameter in Parameters)
            {
                parameter.CommitFlags();
            }
        }
        
        public static PersistenceParametersBatch CreateFromProcessInstance(ProcessInstance processInstance)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));
            
            // Only parameters with Purpose Persistence and IsDirty true are included. For example,
            // three persistence parameters of which one changed give a batch of one.
            var parameters = processInstance.ProcessParameters
                .Where(ptp => ptp.Purpose == ParameterPurpose.Persistence && ptp.IsDirty)
                .Select(SerializedParameter.Create)
                .ToList();

            return parameters.Count == 0
                ? _empty
                : new PersistenceParametersBatch(processInstance.ProcessId, processInstance.TenantId, parameters);
        }

        public static PersistenceParametersBatch CreateForSingleParameter(ProcessInstance processInstance, string parameterName)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            if (string.IsNullOrEmpty(parameterName))
                throw new ArgumentException("Parameter name cannot be null or empty", nameof(parameterName));

            // The lookup goes through the instance. An unknown, non-persistence or clean parameter
            // gives the shared empty batch.
            var parameter = processInstance.GetParameter(parameterName);
            if (parameter == null || parameter.Purpose != ParameterPurpose.Persistence || !parameter.IsDirty)
            {
                return _empty;
            }

            var serializedParameter = SerializedParameter.Create(parameter);
            return new PersistenceParametersBatch(processInstance.ProcessId, processInstance.TenantId, new List<SerializedParameter>(1) { serializedParameter });
        }
    }
}
