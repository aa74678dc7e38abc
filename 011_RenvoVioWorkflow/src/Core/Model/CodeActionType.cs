/*
 * Kinds of code action: action, condition, rule get and rule check.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum CodeActionType
    {
        Action,
        Condition,
        RuleGet,
        RuleCheck
    }
}
