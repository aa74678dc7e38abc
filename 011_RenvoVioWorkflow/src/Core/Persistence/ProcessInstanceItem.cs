/*
 * Flat data record of one process instance: current activity and state, scheme, tenant, process
 * links, starting transition, subprocess, calendar and dates.
 */
using System;

namespace RenvoVio.Workflow.Core.Persistence;

public class ProcessInstanceItem
{
    public string ActivityName { get; set; }

    public Guid Id { get; set; }
    /// <summary>
    /// Previous activity, and previous state below, each come as three separate values: plain, for
    /// direct and for reverse.
    /// </summary>
    public string PreviousActivity { get; set; }
    public string PreviousActivityForDirect { get; set; }
    public string PreviousActivityForReverse { get; set; }

    public string PreviousState { get; set; }
    public string PreviousStateForDirect { get; set; }
    public string PreviousStateForReverse { get; set; }

    public Guid? SchemeId { get; set; }

    public string StateName { get; set; }
    /// <summary>
    /// Parent id is nullable but root id is not, so every record carries a root process id.
    /// </summary>
    public Guid? ParentProcessId { get; set; }
    public Guid RootProcessId { get; set; }
    public string TenantId { get; set; }
    public string StartingTransition { get; set; }

    public string SubprocessName { get; set; }
    
    public DateTime CreationDate { get; set; }
    public DateTime? LastTransitionDate { get; set; }
    
    public string CalendarName { get; set; }
}
