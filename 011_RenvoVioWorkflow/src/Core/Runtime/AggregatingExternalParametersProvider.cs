/*
 * Routes external parameter reads and writes for a process instance to one provider chosen on each
 * call. Each get or set takes the scheme code from the instance's scheme and walks the providers
 * newest registration first. It hands the call to the first provider that both has the parameter
 * and whose sync/async flag matches the method called; if none matches it throws
 * NotImplementedException. The Is... and Has... queries instead return true as soon as any
 * provider reports true for the scheme code passed in.
 */
using System;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    public class AggregatingExternalParametersProvider : BaseAggregatingProvider<IWorkflowExternalParametersProvider>, IWorkflowExternalParametersProvider
    {
        public Task<object> GetExternalParameterAsync(string parameterName, ProcessInstance processInstance)
        {
            // The scheme code comes from GetSchemeCodeForActionCall on the instance's scheme, so
            // the caller cannot choose the provider set, and a null processInstance fails here.
            var schemeCode = processInstance.ProcessScheme.GetSchemeCodeForActionCall();
            foreach (IWorkflowExternalParametersProvider externalParametersProvider in GetOrderedProviders(schemeCode))
            {
                // A provider that has the parameter but reads it synchronously is passed over, so
                // an older provider with an async getter can still serve it: with C (newest, sync)
                // and A (async), A answers.
                if(externalParametersProvider.HasExternalParameter(parameterName, schemeCode, processInstance))
                    if(externalParametersProvider.IsGetExternalParameterAsync(parameterName, schemeCode, processInstance))
                        return externalParametersProvider.GetExternalParameterAsync(parameterName, processInstance);
            }

            throw new NotImplementedException($"Async get parameter {parameterName} is not implemented for scheme {schemeCode}");
        }

        public object GetExternalParameter(string parameterName, ProcessInstance processInstance)
        {
            var schemeCode = processInstance.ProcessScheme.GetSchemeCodeForActionCall();
            foreach (IWorkflowExternalParametersProvider externalParametersProvider in GetOrderedProviders(schemeCode))
            {
                // This mirrors the async getter: only providers with a synchronous getter qualify,
                // and whatever object the chosen provider returns, null included, is passed back.
                if(externalParametersProvider.HasExternalParameter(parameterName, schemeCode, processInstance))
                    if(!externalParametersProvider.IsGetExternalParameterAsync(parameterName, schemeCode, processInstance))
                        return externalParametersProvider.GetExternalParameter(parameterName, processInstance);
            }

            throw new NotImplementedException($"Sync get parameter {parameterName} is not implemented for scheme {schemeCode}");
        }

        public Task SetExternalParameterAsync(string parameterName, object parameterValue, ProcessInstance processInstance)
        {
            var schemeCode = processInstance.ProcessScheme.GetSchemeCodeForActionCall();
            foreach (IWorkflowExternalParametersProvider externalParametersProvider in GetOrderedProviders(schemeCode))
            {
                if(externalParametersProvider.HasExternalParameter(parameterName, schemeCode, processInstance))
                    if(externalParametersProvider.IsSetExternalParameterAsync(parameterName, schemeCode, processInstance))
                        return externalParametersProvider.SetExternalParameterAsync(parameterName, parameterValue, processInstance);
            }

            throw new NotImplementedException($"Async set parameter {parameterName} is not implemented for scheme {schemeCode}");
        }

        public void SetExternalParameter(string parameterName, object parameterValue, ProcessInstance processInstance)
        {
            var schemeCode = processInstance.ProcessScheme.GetSchemeCodeForActionCall();
            foreach (IWorkflowExternalParametersProvider externalParametersProvider in GetOrderedProviders(schemeCode))
            {
                // The first provider that has the parameter with a synchronous setter writes the
                // value, and the method returns at once, so at most one provider receives it.
                if(externalParametersProvider.HasExternalParameter(parameterName, schemeCode, processInstance))
                    if(!externalParametersProvider.IsSetExternalParameterAsync(parameterName, schemeCode, processInstance))
                    {
                        externalParametersProvider.SetExternalParameter(parameterName, parameterValue, processInstance);
                        return;
                    }
            }

            throw new NotImplementedException($"Sync set parameter {parameterName} is not implemented for scheme {schemeCode}");
        }

        /// <summary>
        /// Returns true if any provider reports an async getter, even one that does not report
        /// having the parameter, because HasExternalParameter is not consulted here.
        /// </summary>
        public bool IsGetExternalParameterAsync(string parameterName, string schemeCode, ProcessInstance processInstance)
        {
            foreach (IWorkflowExternalParametersProvider externalParametersProvider in GetOrderedProviders(schemeCode))
            {
                if(externalParametersProvider.IsGetExternalParameterAsync(parameterName, schemeCode, processInstance))
                    return true;
            }
            
            return false;
        }

        public bool IsSetExternalParameterAsync(string parameterName, string schemeCode, ProcessInstance processInstance)
        {
            foreach (IWorkflowExternalParametersProvider externalParametersProvider in GetOrderedProviders(schemeCode))
            {
                if(externalParametersProvider.IsSetExternalParameterAsync(parameterName, schemeCode, processInstance))
                    return true;
            }
            
            return false;
        }

        /// <summary>
        /// Here the caller passes the scheme code instead of it being taken from the instance, so
        /// it can differ from the code the get and set methods use.
        /// </summary>
        public bool HasExternalParameter(string parameterName, string schemeCode, ProcessInstance processInstance) 
        {
            foreach (IWorkflowExternalParametersProvider externalParametersProvider in GetOrderedProviders(schemeCode))
            {
                if(externalParametersProvider.HasExternalParameter(parameterName, schemeCode, processInstance))
                    return true;
            }
            
            return false;
        }
    }
}
