using System.Text.Json.Serialization;
using System.Xml.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Api.Options;

/// <summary>
/// Represents the options to create a workflow runtime instance.
/// </summary>
public record WorkflowRuntimeCreationOptions
{
    /// <summary>
    /// Gets or sets the workflow runtime ID.
    /// </summary>
    public Guid RuntimeId { get; set; } = Guid.Empty;

    /// <summary>
    /// Gets or sets a factory function that creates a workflow persistence provider.
    /// </summary>
    /// <remarks>
    /// By default, it uses a workflow provider passed.
    /// </remarks>
    [Newtonsoft.Json.JsonIgnore]
    [JsonIgnore]
    // ReSharper disable once ConstantConditionalAccessQualifier.Global
    public Func<IWorkflowProvider, IPersistenceProvider> PersistenceProviderFactory { get; set; } =
        // ReSharper disable once ConstantNullCoalescingCondition
        provider => provider ?? throw new ArgumentNullException(nameof(provider));

    /// <summary>
    /// Gets or sets a factory function that creates a workflow builder.
    /// </summary>
    /// <remarks>
    /// By default, it uses XML schemes and cache.
    /// </remarks>
    [Newtonsoft.Json.JsonIgnore]
    [JsonIgnore]
    public Func<IWorkflowProvider, IWorkflowBuilder>? WorkflowBuilderFactory { get; set; } =
        CreateDefaultWorkflowBuilder;

    /// <summary>
    /// Gets or sets a function that configures a new instance of the workflow runtime before it starts.
    /// </summary>
    /// <remarks>
    /// By default, it does nothing.
    /// </remarks>
    [Newtonsoft.Json.JsonIgnore]
    [JsonIgnore]
    public Action<WorkflowRuntime> ConfigureWorkflowRuntime { get; set; } =
        _ => { };

    /// <summary>
    /// Gets or sets a value indicating whether to disable data migration execution on startup.
    /// </summary>
    public bool DisableMigrationsExecution { get; set; } = false;

    /// <summary>
    /// Gets or sets a value indicating whether to disable startup of the workflow runtime.
    /// </summary>
    /// <remarks>
    /// If the runtime is not running on startup, it is the responsibility of the consumer to start it using the runtime API.
    /// </remarks>
    public bool DisableRuntimeAutoStart { get; set; } = false;

    /// <summary>
    /// Gets or sets a value indicating whether the system should continue the startup of the workflow runtime even if there are not compiled global actions.
    /// </summary>
    public bool IgnoreNotCompiledGlobalActionsOnStart { get; set; } = false;

    /// <summary>
    /// Creates the default workflow builder.
    /// </summary>
    /// <param name="provider">
    /// The workflow provider instance.
    /// </param>
    /// <returns>
    /// The constructed instance of <see cref="IWorkflowBuilder"/>.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="provider"/> is null.
    /// </exception>
    private static IWorkflowBuilder CreateDefaultWorkflowBuilder(
        IWorkflowProvider provider)
    {
        // The parameter name is passed explicitly, so a null provider fails here under the name
        // "provider" rather than somewhere inside the builder.
        ArgumentNullException.ThrowIfNull(provider, nameof(provider));

        // The same provider instance fills both provider arguments, and the XML parser fixes the
        // scheme type to XElement. The value returned by WithDefaultCache is what callers receive,
        // so the returned builder is always the cached one.
        return new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider)
            .WithDefaultCache();
    }
}
