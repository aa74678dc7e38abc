using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;
using RenvoVio.WorkflowServer.Model;

namespace RenvoVio.WorkflowServer.Utils;

/// <summary>
/// Provides utility methods for working with process definition elements such as actions and transitions.
/// </summary>
/// <remarks>This class contains static helper methods intended to simplify the creation and mapping of process
/// definition objects. It is designed for internal use and is not intended to be instantiated.</remarks>
internal static class ProcessDefinitionBuilderUtils
{
    /// <summary>
    /// Creates a new code action definition based on the specified code action type and properties.
    /// </summary>
    /// <param name="codeAction">The code action specification used to determine the type, name, execution mode, and code of the resulting
    /// action definition. Cannot be null.</param>
    /// <returns>A code action definition that matches the specified type and properties. The returned object represents a
    /// condition, rule check, rule get, or generic code action, depending on the value of codeAction.Type.</returns>
    internal static CodeActionDefinition MapCodeActionDefinition(CodeAction codeAction)
    {
        // The builder exists only to produce the definition; its process name never reaches the
        // result.
        var proccessBuilder = ProcessDefinitionBuilder.Create("temp");
        ICodeActionBuilder codeActionBuilder;
        // Matching is case-sensitive, and any other value, including null, yields a plain code
        // action.
        switch (codeAction.Type)
        {
            case "Condition":
                codeActionBuilder = proccessBuilder.CreateCodeCondition(codeAction.Name);
                break;
            case "RuleCheck":
                codeActionBuilder = proccessBuilder.CreateCodeRuleCheck(codeAction.Name);
                break;
            case "RuleGet":
                codeActionBuilder = proccessBuilder.CreateCodeRuleGet(codeAction.Name);
                break;
            default:
                codeActionBuilder = proccessBuilder.CreateCodeAction(codeAction.Name);
                break;
        }
        if (codeAction.IsAsync)
        {
            codeActionBuilder.Async();
        }
        else
        {
            codeActionBuilder.Sync();
        }
        codeActionBuilder.Code(codeAction.ActionCode);
        // Usings is expected to be non-null. A value such as "System;System.Linq" gives two
        // entries, while an empty string or a trailing ';' also gives empty entries.
        codeActionBuilder.AddUsings(codeAction.Usings.Split(';'));
        var result = codeActionBuilder.CodeAction;
        // IsGlobal is set on the built object, after the builder calls, rather than through the
        // builder.
        result.IsGlobal = codeAction.IsGlobal;
        return result;
    }

    /// <summary>
    /// Creates a new transition definition that defines a directed transition between the specified activities in a
    /// process.
    /// </summary>
    /// <param name="from">The activity definition representing the source state of the transition. Cannot be null.</param>
    /// <param name="to">The activity definition representing the target state of the transition. Cannot be null.</param>
    /// <returns>A TransitionDefinition instance that specifies a transition from the activity identified by <paramref
    /// name="from"/> to the activity identified by <paramref name="to"/>.</returns>
    internal static TransitionDefinition CreateTransitionDefinition(ActivityDefinition from, ActivityDefinition to)
    {
        // The name is the two activity names joined by '_', so "A" to "B" gives "A_B". Two
        // transitions between the same pair of activities get the same name.
        return ProcessDefinitionBuilder.Create("Temp").CreateTransition($"{from.Name}_{to.Name}", from, to).Transition;
    }
}
