/*
 * Wraps the single form returned when a form lookup succeeds.
 */
namespace RenvoVio.Workflow.Plugins.FormsPlugin;

public record GetFormSuccess(Form Form);
