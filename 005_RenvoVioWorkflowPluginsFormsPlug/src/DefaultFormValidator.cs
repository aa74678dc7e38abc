/*
 * Accepts every form value: both hooks return a completed task holding the shared
 * FormValidationResult.Valid, without reading the form key, command, value or token.
 */
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
    internal class DefaultFormValidator : IFormValidator
    {
        public Task<FormValidationResult> ValidateSaveAsync(FormKey formKey, DynamicParameter formValue, CancellationToken token = default)
        {
            // The same static instance is returned on every call, so no new result object is made.
            return Task.FromResult(FormValidationResult.Valid);
        }

        public Task<FormValidationResult> ValidateExecuteAsync(FormKey formKey, WorkflowCommand command, DynamicParameter formValue, CancellationToken token = default)
        {
            return Task.FromResult(FormValidationResult.Valid);
        }
    }
}
