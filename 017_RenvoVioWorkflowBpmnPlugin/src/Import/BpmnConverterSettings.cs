/*
 * Init-only import options with defaults: Local DateTimeKind and automatic scheme updates on.
 */
using System;

namespace RenvoVio.Workflow.BpmnPlugin.Import;

public class BpmnConverterSettings
{
    public DateTimeKind DateTimeKind { get; init; } = DateTimeKind.Local;

    public bool DefaultAutoSchemeUpdate { get; init; } = true;
}
