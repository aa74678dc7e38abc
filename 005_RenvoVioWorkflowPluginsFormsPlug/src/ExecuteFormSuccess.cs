/*
 * Success result of executing a form, recording whether it actually ran.
 */
namespace RenvoVio.Workflow.Plugins.FormsPlugin;

public record ExecuteFormSuccess(bool WasExecuted);
