/*
 * Record carrying a single value, a calendar name, for updating a process.
 */
namespace RenvoVio.Workflow.Api.Models;

internal record ProcessUpdateRequest(string CalendarName);
