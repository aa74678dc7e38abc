/*
 * Wraps the core, security and tenant-creation option values, each read once from the service
 * provider at construction, and exposes them as flat read-only properties.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RenvoVio.Workflow.Api.Options;
using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Api.Services;

internal class WorkflowApiOptions
{
    public string BasePath => _coreOptions.BasePath;
    public string? LicenseKey => _coreOptions.LicenseKey;
    public string? DefaultTenant => _coreOptions.DefaultTenantId;
    /// <summary>
    /// Falls back to a new empty set on each access while the configured set is null.
    /// </summary>
    public IReadOnlyCollection<string> ProtectedGlobalParameterTypes =>
        _coreOptions.ProtectedGlobalParameterTypes ?? new HashSet<string>();

    /// <summary>
    /// Security counts as enabled only when it is not disabled in options and a SecurityMarker
    /// service is registered.
    /// </summary>
    public bool SecurityEnabled => !_securityOptions.DisableSecurity && _securityMarkerIsPresent;
    public string SecurityScheme => _securityOptions.SecurityScheme;
    public WorkflowTenantCreationOptions SingleTenantOptions { get; }

    private readonly WorkflowApiCoreOptions _coreOptions;
    private readonly WorkflowApiSecurityOptions _securityOptions;
    private readonly bool _securityMarkerIsPresent;
    public WorkflowApiOptions(IServiceProvider services)
    {
        _coreOptions = services.GetRequiredService<IOptions<WorkflowApiCoreOptions>>().Value;
        _securityOptions = services.GetRequiredService<IOptions<WorkflowApiSecurityOptions>>().Value;
        SingleTenantOptions = services.GetRequiredService<IOptions<WorkflowTenantCreationOptions>>().Value;
        // GetService returns null instead of throwing when the marker is not registered, and the
        // presence check relies on this.
        _securityMarkerIsPresent = services.GetService<SecurityMarker>() != null;
    }
}
