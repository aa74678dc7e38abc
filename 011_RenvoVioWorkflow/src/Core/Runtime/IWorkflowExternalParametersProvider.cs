using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Supplies process parameters whose values live outside the engine. Getting and setting are
    /// each either sync or async, per parameter.
    /// </summary>
    public interface IWorkflowExternalParametersProvider
    {
        /// <summary>
        /// Reads the value; used when IsGetExternalParameterAsync returns true.
        /// </summary>
        Task<object> GetExternalParameterAsync(string parameterName, ProcessInstance processInstance);

        /// <summary>
        /// Writes the value; used when IsSetExternalParameterAsync returns true.
        /// </summary>
        Task SetExternalParameterAsync(string parameterName, object parameterValue, ProcessInstance processInstance);

        /// <summary>
        /// Reads the value; used when IsGetExternalParameterAsync returns false.
        /// </summary>
        object GetExternalParameter(string parameterName, ProcessInstance processInstance);

        /// <summary>
        /// Writes the value; used when IsSetExternalParameterAsync returns false.
        /// </summary>
        void SetExternalParameter(string parameterName, object parameterValue, ProcessInstance processInstance);

        /// <summary>
        /// Whether this provider serves the parameter for the scheme.
        /// </summary>
        bool HasExternalParameter(string parameterName, string schemeCode, ProcessInstance processInstance);

        bool IsGetExternalParameterAsync(string parameterName, string schemeCode, ProcessInstance processInstance);

        bool IsSetExternalParameterAsync(string parameterName, string schemeCode, ProcessInstance processInstance);
    }
}
