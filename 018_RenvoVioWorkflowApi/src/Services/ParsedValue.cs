/*
 * Parsed permission state: the operation default effect, per-target effects, the tenant default
 * effect and the tenant exceptions.
 */
using System.Collections.Generic;

namespace RenvoVio.Workflow.Api.Services;

internal readonly record struct ParsedValue(
    Effect? OperationDefaultEffect,
    Dictionary<string, Effect> OperationTargetEffects,
    Effect? TenantDefaultEffect,
    string[] TenantExceptions);
