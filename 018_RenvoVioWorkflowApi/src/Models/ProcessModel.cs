/*
 * Immutable positional record for a process instance. It holds the current and previous states and
 * activities, scheme, parent and root process ids, tenant, starting transition, subprocess name,
 * creation and last-transition dates, and calendar name.
 */
namespace RenvoVio.Workflow.Api.Models;

/// <summary>
/// Value equality compares all eighteen positional members. SchemeId, ParentProcessId and
/// LastTransitionDate are nullable, while RootProcessId always holds a Guid.
/// </summary>
internal record ProcessModel(Guid Id,
                             string StateName,
                             string ActivityName,
                             Guid? SchemeId,
                             string PreviousState,
                             string PreviousStateForDirect,
                             string PreviousStateForReverse,
                             string PreviousActivity,
                             string PreviousActivityForDirect,
                             string PreviousActivityForReverse,
                             Guid? ParentProcessId,
                             Guid RootProcessId,
                             string TenantId,
                             string StartingTransition,
                             string SubprocessName,
                             DateTime CreationDate,
                             DateTime? LastTransitionDate,
                             string CalendarName);
