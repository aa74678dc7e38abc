/*
 * Builds the API's view of a workflow process instance from the core model. Identifiers, scheme
 * data, previous and current state and activity names, tenant and identity fields, dates and flags
 * are copied one to one. Process parameters are the only nested data: each is wrapped in
 * ParameterDefinitionWithValue, so the array holds those wrappers rather than the core parameter
 * objects. Init-only properties leave the record unchanged once built, apart from copies made with
 * a with-expression.
 */
namespace RenvoVio.Workflow.Api.Models;

internal record ProcessInstance
{
    /// <summary>
    /// The record declares no parameterless constructor. Every new instance therefore either starts
    /// from a core ProcessInstance passed here or is copied from one that did.
    /// </summary>
    public ProcessInstance(Core.Model.ProcessInstance instance)
    {
        ProcessId = instance.ProcessId;
        ParentProcessId = instance.ParentProcessId;
        RootProcessId = instance.RootProcessId;
        SchemeId = instance.SchemeId;
        PreviousState = instance.PreviousState;
        PreviousStateForDirect = instance.PreviousStateForDirect;
        PreviousStateForReverse = instance.PreviousStateForReverse;
        PreviousActivityName = instance.PreviousActivityName;
        PreviousActivityForDirectName = instance.PreviousActivityForDirectName;
        PreviousActivityForReverseName = instance.PreviousActivityForReverseName;
        CurrentActivityName = instance.CurrentActivityName;
        SchemeCode = instance.SchemeCode;
        CurrentState = instance.CurrentState;
        TenantId = instance.TenantId;
        IdentityId = instance.IdentityId;
        ImpersonatedIdentityId = instance.ImpersonatedIdentityId;
        CreationDate = instance.CreationDate;
        LastTransitionDate = instance.LastTransitionDate;
        LogEnabled = instance.LogEnabled;
        CalendarName = instance.CalendarName;
        SubprocessName = instance.SubprocessName;
        IsSchemeObsolete = instance.IsSchemeObsolete;
        IsSubprocess = instance.IsSubprocess;
        // Select walks the core collection once, and ToArray stores the wrappers in a new array in
        // the same order. A null collection makes Select throw ArgumentNullException, and an empty
        // one gives an empty array.
        ProcessParameters = instance.ProcessParameters.Select(p => new ParameterDefinitionWithValue(p)).ToArray();
    }

    public Guid ProcessId { get; init; }
    public Guid? ParentProcessId { get; init; }
    public Guid RootProcessId { get; init; }
    public Guid SchemeId { get; init; }
    public string? PreviousState { get; init; }
    public string? PreviousStateForDirect { get; init; }
    public string? PreviousStateForReverse { get; init; }
    public string? PreviousActivityName { get; init; }
    public string? PreviousActivityForDirectName { get; init; }
    public string? PreviousActivityForReverseName { get; init; }
    public string? CurrentActivityName { get; init; }
    public string? SchemeCode { get; init; }
    public string? CurrentState { get; init; }
    public string? TenantId { get; init; }
    public string? IdentityId { get; init; }
    public string? ImpersonatedIdentityId { get; init; }
    public string? SubprocessName { get; init; }
    public DateTime CreationDate { get; init; }
    public DateTime? LastTransitionDate { get; init; }
    public bool LogEnabled { get; init; }
    public string? CalendarName { get; init; }
    public bool IsSchemeObsolete { get; init; }
    public bool IsSubprocess { get; init; }
    public ParameterDefinitionWithValue[] ProcessParameters { get; init; }
}
