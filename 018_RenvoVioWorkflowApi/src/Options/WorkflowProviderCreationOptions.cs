namespace RenvoVio.Workflow.Api.Options;

/// <summary>
/// Represents the options to create an ORM-based workflow provider.
/// </summary>
public record WorkflowProviderCreationOptions
{
    // ReSharper disable InconsistentNaming

    /// <summary>
    /// Gets or sets a value indicating whether the system writes process transition history.
    /// </summary>
    public bool DisableWritingProcessTransitionHistory { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the system writes subprocess transition history to the root process.
    /// </summary>
    public bool WriteSubprocessTransitionHistoryToRootProcess { get; set; }

    // ReSharper restore InconsistentNaming
}
