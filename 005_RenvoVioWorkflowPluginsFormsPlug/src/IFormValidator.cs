/*
 * Declares asynchronous checks on a form value, one run before saving it and one run before
 * executing a workflow command with it. Both checks are keyed by FormKey and can be cancelled.
 */
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
    public interface IFormValidator
    {
        Task<FormValidationResult> ValidateSaveAsync(FormKey formKey, DynamicParameter formValue, CancellationToken token = default);
        Task<FormValidationResult> ValidateExecuteAsync(FormKey formKey, WorkflowCommand command, DynamicParameter formValue, CancellationToken token = default);
    }
}
