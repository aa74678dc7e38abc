/*
 * Describes the parallel gateway element for the designer: its type key, templates, title and
 * defaults. Outgoing transitions are read-only, cycle transitions are disallowed and annotations
 * use the IfChanged policy.
 */
using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Core;

namespace RenvoVio.Workflow.BpmnPlugin.Elements;

public class ParallelGateway : BpmnActivityBase
{
    /// <summary>
    /// IsExplicitParallelGateway matches this key, and MessageCatchEventBuildStep assigns it to the
    /// "_split" activities it creates.
    /// </summary>
    public const string CustomType = "BpmnParallelGateway";

    public override string Type => CustomType;
        
    public override string SVGTemplate => "parallelgateway";

    public override string Template => "customforms_bpmnplugin_parallelgateway";

    public override string Title => "Parallel Gateway";

    public override string Description => "Parallel Gateway.";
        
    public override bool AllowCycleTransition => false;

    public override bool IsOutgoingTransitionsReadonly => true;

    /// <summary>
    /// Uses the Notification base template, like the service task, start, terminate and timer
    /// elements and unlike the exclusive gateway and message catch event.
    /// </summary>
    public override BaseTemplate BaseTemplate => BaseTemplate.Notification;
        
    public override SaveToAnnotationsPolicy SaveToAnnotationsPolicy => SaveToAnnotationsPolicy.IfChanged;

    /// <summary>
    /// Defaults give an empty State, with IsForSetState and IsAutoSchemeUpdate false.
    /// </summary>
    public override Dictionary<string, object> DefaultValues => new()
    {
        { "Name", "Parallel gateway" },
        { "IsForSetState", false },
        { "IsAutoSchemeUpdate", false },
        { "State", string.Empty },
        { "DisablePersistParameters", false },
        { "DisablePersistState", false },
        { "DisablePersistTransitionHistory", false},
    };

    
    public ParallelGateway(Func<bool> getDisabled) : base(getDisabled)
    {
    }

}
