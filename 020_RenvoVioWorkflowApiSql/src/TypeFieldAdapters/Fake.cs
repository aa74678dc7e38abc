namespace RenvoVio.Workflow.Api.Sql.TypeFieldAdapters;

/// <summary>
/// Namespace anchor: InboxEntries imports this namespace and uses nothing from it.
/// </summary>
internal class Fake;
