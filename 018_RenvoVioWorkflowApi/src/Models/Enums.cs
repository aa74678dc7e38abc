/*
 * Enumerations shared by the API models: filter operators, sort directions, error codes, parameter
 * purposes, process and runtime states, and one field selector per resource. The field enums are
 * the type arguments of Query, Filter and Sort in the operation interfaces, so each resource can
 * be searched, filtered and sorted only by its own listed fields. Each enum starts at zero, and
 * later members take consecutive values, so reordering or inserting a member shifts the numbers of
 * all later ones.
 */
namespace RenvoVio.Workflow.Api.Models;

public enum FilterType
{
    And = 0,
    Or,
    Not,
    Equal,
    NotEqual,
    Greater,
    GreaterEqual,
    Less,
    LessEqual,
    Contains,
    StartsWith,
    EndsWith,
    In
}

public enum Direction
{
    Asc = 0,
    Desc
}

internal enum ErrorCode
{
    Unknown = 0,
    NotFound,
    InsertFailed,
    BadRequest
}

internal enum ParameterPurpose
{
    Temporary = 0,
    Persistence,
    System
}

/// <summary>
/// Same names and values as ParameterPurpose without System (Temporary 0, Persistence 1). A value
/// converts between the two by number, and System has no counterpart here.
/// </summary>
internal enum ParameterPurposeWithoutSystem
{
    Temporary = 0,
    Persistence
}

internal enum GlobalParameterField
{
    Id = 0,
    Type,
    Name,
    Value
}

internal enum InboxEntryField
{
    Id = 0,
    ProcessId,
    IdentityId,
    AddingDate,
    AvailableCommands
}

internal enum ParameterField
{
    Id = 0,
    ProcessId,
    ParameterName,
    Value
}

internal enum ProcessStatus
{
    Initialized = 0,
    Running,
    Idled,
    Finalized,
    Terminated,
    Error,
    Unknown,
    NotFound
}

/// <summary>
/// Mirrors the first six ProcessStatus members with identical values, from Initialized 0 through
/// Error 5. Unknown (6) and NotFound (7) have no counterpart, so casting either of them to this
/// type gives an undeclared value.
/// </summary>
internal enum ProcessStatusAvailableToSet
{
    Initialized = 0,
    Running,
    Idled,
    Finalized,
    Terminated,
    Error
}

internal enum StatusField
{
    Id = 0,
    Status,
    Lock,
    RuntimeId,
    SetTime
}

internal enum TimerField
{
    Id = 0,
    ProcessId,
    RootProcessId,
    Name,
    NextExecutionDateTime,
    Ignore
}

internal enum ProcessField
{
    Id = 0,
    StateName,
    ActivityName,
    SchemeId,
    PreviousState,
    PreviousStateForDirect,
    PreviousStateForReverse,
    PreviousActivity,
    PreviousActivityForDirect,
    PreviousActivityForReverse,
    ParentProcessId,
    RootProcessId,
    StartingTransition,
    SubprocessName,
    CreationDate,
    LastTransitionDate,
    CalendarName
}

internal enum RuntimeField
{
    RuntimeId = 0,
    Lock,
    Status,
    RestorerId,
    NextTimerTime,
    NextServiceTimerTime,
    LastAliveSignal
}

internal enum SchemeField
{
    Code = 0,
    Scheme,
    CanBeInlined,
    InlinedSchemes,
    Tags
}

internal enum TransitionField
{
    Id = 0,
    ProcessId,
    ExecutorIdentityId,
    ActorIdentityId,
    ExecutorName,
    ActorName,
    FromActivityName,
    ToActivityName,
    ToStateName,
    TransitionTime,
    TransitionClassifier,
    IsFinalised,
    FromStateName,
    TriggerName,
    StartTransitionTime,
    TransitionDuration
}

internal enum TransitionClassifier
{
    NotSpecified = 0,
    Direct,
    Reverse
}

internal enum RuntimeRunningStatus
{
    Stopped = 0,
    Running,
    Cold,
    ShutDown,
    NotConfigured
}
