/*
 * Kinds of condition: action, always, otherwise, or expression.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum ConditionType
    {
        Action,
        Always,
        Otherwise,
        Expression
    }
}
