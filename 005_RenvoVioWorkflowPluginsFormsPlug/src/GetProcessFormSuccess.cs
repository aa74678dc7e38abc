/*
 * Wraps the process-bound form returned when a process form lookup succeeds.
 */
namespace RenvoVio.Workflow.Plugins.FormsPlugin;

public record GetProcessFormSuccess(ProcessForm Form);
