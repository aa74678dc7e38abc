/*
 * A bool-returning invoker named "Expression". Asking it for a transition name with no registered
 * function throws instead of returning false.
 */
namespace RenvoVio.Workflow.Core.CodeActions
{
    public sealed class ExpressionsInvoker : FunctionInvoker<bool>
    {
        protected override InvokerNotFoundReactionType InvokerNotFoundReaction => InvokerNotFoundReactionType.ThrowException;
        public override string FunctionName => FunctionNameStatic;
        public static string FunctionNameStatic => "Expression";
        
    }
}
