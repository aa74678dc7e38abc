namespace RenvoVio.Workflow.Api;

/// <summary>
/// Marks a class whose [Operation] methods are Workflow API endpoints. Groups are built once, with
/// the root service provider, by MapWorkflowApi.
/// </summary>
internal interface IOperationGroup
{
}
