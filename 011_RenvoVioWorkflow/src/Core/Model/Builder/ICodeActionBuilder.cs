/*
 * Edits a code action in fluent style: sync or async mode, its code text, and two using lists,
 * included and excluded. Each list can be set as a whole, added to, removed from or cleared, and
 * CodeAction exposes the definition being edited.
 */
namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface ICodeActionBuilder : IProcessDefinitionBuilder
    {
        CodeActionDefinition CodeAction { get; }
        ICodeActionBuilder Async();
        ICodeActionBuilder Sync();
        ICodeActionBuilder Code(string code);
        ICodeActionBuilder SetUsings(params string[] usings);
        ICodeActionBuilder AddUsings(params string[] usings);
        ICodeActionBuilder RemoveUsings(params string[] usings);
        ICodeActionBuilder ClearUsings();
        ICodeActionBuilder SetExcludedUsings(params string[] usings);
        ICodeActionBuilder AddExcludedUsings(params string[] usings);
        ICodeActionBuilder RemoveExcludedUsings(params string[] usings);
        ICodeActionBuilder ClearExcludedUsings();
    }
}
