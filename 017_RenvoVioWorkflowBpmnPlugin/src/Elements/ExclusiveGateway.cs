/*
 * Describes the exclusive gateway element for the designer: its type key, SVG and form template
 * names, title and description. Outgoing transitions are read-only, cycle transitions are
 * disallowed, and annotations use the IfChanged policy.
 */
using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Core;

namespace RenvoVio.Workflow.BpmnPlugin.Elements;

public class ExclusiveGateway : BpmnActivityBase
{
    public const string CustomType = "BpmnExclusiveGateway";

    public override string Type => CustomType;
    
    public override string SVGTemplate => "exclusivegateway";

    public override string Template => "customforms_bpmnplugin_exclusivegateway";

    public override string Title => "Exclusive Gateway";

    public override string Description => "Exclusive Gateway.";
    
    public override bool AllowCycleTransition => false;

    public override bool IsOutgoingTransitionsReadonly => true;

    public override SaveToAnnotationsPolicy SaveToAnnotationsPolicy => SaveToAnnotationsPolicy.IfChanged;

    /// <summary>
    /// A new dictionary is built on every read, so a caller that modifies it does not affect later
    /// reads. The gateway defaults to an empty State and to IsForSetState false.
    /// </summary>
    public override Dictionary<string, object> DefaultValues => new()
    {
        { "Name", "Exclusive gateway" },
        { "IsForSetState", false },
        { "IsAutoSchemeUpdate", false },
        { "State", string.Empty },
        { "DisablePersistParameters", false },
        { "DisablePersistState", false },
        { "DisablePersistTransitionHistory", false},
    };


    
    public ExclusiveGateway(Func<bool> getDisabled) : base(getDisabled)
    {
    }

}
