/*
 * Routes external parameter reads and writes for a process instance to one of several registered
 * providers, picked per scheme code. Each get or set method takes the scheme code from the
 * instance's scheme and walks the providers in the order returned by GetOrderedProviders, calling
 * the first that has the parameter and serves it in the requested sync or async mode. The query
 * methods answer for the whole set, returning true as soon as any provider reports true.
 */
using System;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;
using Activity = RenvoVio.Workflow.Core.Model.ActivityDefinition;

namespace RenvoVio.Workflow.Core.Runtime
{
    public class AggreagatingExternalParametersProvider : BaseAggregatingProvider<IWorkflowExternalParametersProvider>, IWorkflowExternalParametersProvider
    {

        /// <summary>
        /// A provider that has the parameter but serves it synchronously is skipped here, so a
        /// later provider serving it asynchronously can still answer.
        /// </summary>
        public Task<object> GetExternalParameterAsync(string parameterName, ProcessInstance processInstance)
        {
            var schemeCode = processInstance.ProcessScheme.GetSchemeCodeForActionCall();

            foreach (var provider in GetOrderedProviders(schemeCode))
            {
                if (provider.HasExternalParameter(parameterName, schemeCode)
                    && provider.IsGetExternalParameterAsync(parameterName, schemeCode))
                {
                    return provider.GetExternalParameterAsync(parameterName, processInstance);
                }
            }

            // Reached when no provider matches, including when the ordered list is empty or every
            // provider holding the parameter serves it synchronously.
            throw new NotImplementedException($"Async get parameter {parameterName} is not implemented for scheme {schemeCode}");
        }

        /// <summary>
        /// Example: provider A has "X" with an async getter and provider B has "X" with a sync
        /// getter; this call skips A and returns B's value. With only A registered, it throws.
        /// </summary>
        public object GetExternalParameter(string parameterName, ProcessInstance processInstance)
        {
            var schemeCode = processInstance.ProcessScheme.GetSchemeCodeForActionCall();

            foreach (var provider in GetOrderedProviders(schemeCode))
            {
                if (provider.HasExternalParameter(parameterName, schemeCode)
                    && !provider.IsGetExternalParameterAsync(parameterName, schemeCode))
                {
                    return provider.GetExternalParameter(parameterName, processInstance);
                }
            }

            throw new NotImplementedException($"Sync get parameter {parameterName} is not implemented for scheme {schemeCode}");
        }

        /// <summary>
        /// Same first-match rule as the getters, but on the set mode, which a provider can report
        /// separately from its get mode.
        /// </summary>
        public Task SetExternalParameterAsync(string parameterName, object parameterValue, ProcessInstance processInstance)
        {
            var schemeCode = processInstance.ProcessScheme.GetSchemeCodeForActionCall();

            foreach (var provider in GetOrderedProviders(schemeCode))
            {
                if (provider.HasExternalParameter(parameterName, schemeCode)
                    && provider.IsSetExternalParameterAsync(parameterName, schemeCode))
                {
                    return provider.SetExternalParameterAsync(parameterName, parameterValue, processInstance);
                }
            }

            throw new NotImplementedException($"Async set parameter {parameterName} is not implemented for scheme {schemeCode}");
        }

        public void SetExternalParameter(string parameterName, object parameterValue, ProcessInstance processInstance)
        {
            var schemeCode = processInstance.ProcessScheme.GetSchemeCodeForActionCall();

            foreach (var provider in GetOrderedProviders(schemeCode))
            {
                if (provider.HasExternalParameter(parameterName, schemeCode)
                    && !provider.IsSetExternalParameterAsync(parameterName, schemeCode))
                {
                    // The explicit return stops later providers from also receiving the write, so
                    // only the first match is updated.
                    provider.SetExternalParameter(parameterName, parameterValue, processInstance);
                    return;
                }
            }

            throw new NotImplementedException($"Sync set parameter {parameterName} is not implemented for scheme {schemeCode}");
        }

        /// <summary>
        /// Does not check HasExternalParameter, so one provider reporting async for a parameter it
        /// does not hold still makes this true.
        /// </summary>
        public bool IsGetExternalParameterAsync(string parameterName, string schemeCode)
        {
            foreach (var provider in GetOrderedProviders(schemeCode))
            {
                if (provider.IsGetExternalParameterAsync(parameterName, schemeCode))
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsSetExternalParameterAsync(string parameterName, string schemeCode)
        {
            foreach (var provider in GetOrderedProviders(schemeCode))
            {
                if (provider.IsSetExternalParameterAsync(parameterName, schemeCode))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false when no provider is ordered for the scheme.
        /// </summary>
        public bool HasExternalParameter(string parameterName, string schemeCode)
        {
            foreach (var provider in GetOrderedProviders(schemeCode))
            {
                if (provider.HasExternalParameter(parameterName, schemeCode))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
