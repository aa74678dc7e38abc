/*
 * Defines the abstract base for forms: type, title and template strings, parameter definitions
 * with default values, and a Disabled flag. Subclasses implement two asynchronous hooks, execution
 * and pre-execution, which receive the runtime, the process instance, string parameters and a
 * cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core
{
    public abstract class FormBase
    {
        public static readonly string CustomTypeAnnotationName = "__customtype";

        public abstract Task ExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance, Dictionary<string, string>  parameters, CancellationToken token);
        public abstract Task PreExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance, Dictionary<string, string> parameters, CancellationToken token);
        
        public virtual bool Disabled { get; set; }

        public virtual string Type { get; set; }
        
        public virtual string Title { get; set; }
        
        public virtual string Template { get; set; }
        
        /// <summary>
        /// Both collections start empty rather than null. The initializer sets the backing field
        /// directly, so a subclass's overriding setter is not called here.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> Parameters { get; set; } = new ();

        public virtual Dictionary<string, object> DefaultValues { get; set; } = new ();
    }
}
