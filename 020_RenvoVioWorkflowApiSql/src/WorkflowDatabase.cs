/*
 * Lists the engine tables the SQL back end of the API reads and writes as typed collections, next
 * to one Session. Every member is get-only with an initializer, so a WorkflowDatabase keeps the
 * same Session and collection objects for its whole life.
 */
#nullable enable

using RenvoVio.DataEngine;
using RenvoVio.Workflow.Api.Sql.Entities;

namespace RenvoVio.Workflow.Api.Sql;

/// <summary>
/// The engine tables the API reads and writes, each as a collection of its entity; statements run
/// on the provider of the context opened by SqlConfiguration.Use.
/// </summary>
internal class WorkflowDatabase
{
    public Session Session { get; } = new();

    /// <summary>
    /// The full name keeps this type apart from System.Collections.Generic.ICollection&lt;T&gt;,
    /// which has the same simple name.
    /// </summary>
    public RenvoVio.DataEngine.ICollection<ApprovalEntity> Approvals { get; } = new Collection<ApprovalEntity>();

    public RenvoVio.DataEngine.ICollection<GlobalParameterEntity> GlobalParameters { get; } = new Collection<GlobalParameterEntity>();

    public RenvoVio.DataEngine.ICollection<InboxEntryEntity> InboxEntries { get; } = new Collection<InboxEntryEntity>();

    public RenvoVio.DataEngine.ICollection<ParameterEntity> Parameters { get; } = new Collection<ParameterEntity>();

    public RenvoVio.DataEngine.ICollection<ProcessEntity> Processes { get; } = new Collection<ProcessEntity>();

    public RenvoVio.DataEngine.ICollection<RuntimeEntity> Runtimes { get; } = new Collection<RuntimeEntity>();

    public RenvoVio.DataEngine.ICollection<SchemeEntity> Schemes { get; } = new Collection<SchemeEntity>();

    /// <summary>
    /// Process statuses are a table of their own here, while the MongoDB back end embeds them in
    /// the process document.
    /// </summary>
    public RenvoVio.DataEngine.ICollection<StatusEntity> Statuses { get; } = new Collection<StatusEntity>();

    public RenvoVio.DataEngine.ICollection<TimerEntity> Timers { get; } = new Collection<TimerEntity>();

    public RenvoVio.DataEngine.ICollection<TransitionEntity> Transitions { get; } = new Collection<TransitionEntity>();
}
