/*
 * Places a build step before the system steps, among them, or after them.
 */
namespace RenvoVio.Workflow.Core.Builder
{
    public enum BuildStepPosition
    {
        BeforeSystemSteps,
        SystemSteps,
        AfterSystemSteps
    }
}
