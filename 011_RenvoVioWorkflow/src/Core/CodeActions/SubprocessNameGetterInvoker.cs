/*
 * An invoker that returns strings and yields null when no function is registered for a transition.
 * On top of that it always produces a name, falling back to the transition's own name.
 */
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.CodeActions
{
    public sealed class SubprocessNameGetterInvoker : FunctionInvoker<string>
    {
        protected override InvokerNotFoundReactionType InvokerNotFoundReaction => InvokerNotFoundReactionType.ReturnDefault;
        public override string FunctionName => FunctionNameStatic;
        public static string FunctionNameStatic => "Subprocess Name Getter";

        public async Task<string> GetSubprocessNameAsync(TransitionDefinition transition,
            ProcessInstance processInstance)
        {
            var subprocessName = await InvokeAsync(transition, processInstance).ConfigureAwait(false);

            // Covers both a missing registration and a registered function that returns null.
            return subprocessName ?? transition.Name;
        }

        public string GetSubprocessName(TransitionDefinition transition,
            ProcessInstance processInstance)
        {
            // Blocks on the async call; any failure comes out wrapped in an AggregateException
            // from Result.
            return GetSubprocessNameAsync(transition, processInstance).Result;
        }
    }
}
