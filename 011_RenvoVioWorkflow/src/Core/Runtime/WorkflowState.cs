// ReSharper disable once CheckNamespace

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Settable holder for a name, a visible name and a scheme code, with no validation.
    /// </summary>
    public class WorkflowState
    {
        public string Name { get; set; }
        public string VisibleName { get; set; }
        public string SchemeCode { get; set; }
    }
}
