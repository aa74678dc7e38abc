/*
 * Core API settings with defaults: base path "workflow-api", empty license key and default tenant
 * id, and a case-sensitive set of protected global parameter types seeded from constants.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RenvoVio.Workflow.Api.Options;

public record WorkflowApiCoreOptions
{
    public string BasePath { get; set; } = "workflow-api";

    public string LicenseKey { get; set; } = string.Empty;

    public string DefaultTenantId { get; set; } = string.Empty;

    public HashSet<string> ProtectedGlobalParameterTypes { get; set; } =
        new(WorkflowApiConstants.DefaultProtectedGlobalParameterTypes, StringComparer.Ordinal);
}
