namespace RenvoVio.Workflow.Api.Options;

/// <summary>
/// Represents the options to create a workflow tenant instance.
/// </summary>
public class WorkflowTenantCreationOptions
{
    /// <summary>
    /// Gets or sets the persistence provider ID.
    /// </summary>
    public string? PersistenceProviderId { get; set; } = default;

    /// <summary>
    /// Gets or sets the tenant IDs.
    /// </summary>
    /// <remarks>
    /// Empty or null collection means the tenant uses <c>default</c> tenant ID.
    ///
    /// If the tenants per request provider is used, there might be an empty item in the list - 
    /// this will cause the subject tenant to use <c>default</c> tenant ID as a fallback.
    /// </remarks>
    public string[] TenantIds { get; set; } = [];
    
    /// <summary>
    /// Gets or sets the workflow runtime creation options.
    /// </summary>
    public WorkflowRuntimeCreationOptions WorkflowRuntimeCreationOptions { get; set; } = new();

    /// <summary>
    /// Gets or sets the connection string value.
    /// </summary>
    public string ConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the data provider creation options.
    /// </summary>
    public DataProviderCreationOptions DataProviderCreationOptions { get; set; } = new();

    /// <summary>
    /// Gets or sets the workflow provider creation options.
    /// </summary>
    public WorkflowProviderCreationOptions WorkflowProviderCreationOptions { get; set; } = new();
}
