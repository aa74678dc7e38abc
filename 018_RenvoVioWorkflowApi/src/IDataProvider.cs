namespace RenvoVio.Workflow.Api;

/// <summary>
/// Marker of a tenant's data back end, created by an IProviderFactory. The operations it serves
/// are on the internal IDataProviderInternal.
/// </summary>
public interface IDataProvider
{
}
