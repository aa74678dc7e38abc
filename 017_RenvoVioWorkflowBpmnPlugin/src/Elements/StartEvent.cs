/*
 * Describes the start event element for the designer: its type key, templates, title and defaults.
 * Outgoing transitions are read-only, cycle transitions are disallowed and annotations use the
 * IfChanged policy.
 */
using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Core;

namespace RenvoVio.Workflow.BpmnPlugin.Elements;

public class StartEvent : BpmnActivityBase
{
    /// <summary>
    /// IsImplicitParallelGateway includes this type among those treated as parallel gateways.
    /// </summary>
    public const string CustomType = "BpmnStartEvent";

    public override string Type => CustomType;
    
    public override string SVGTemplate => "startevent";

    public override string Template => "customforms_bpmnplugin_startevent";
    
    public override string Title => "Start Event";

    public override string Description => "Start Event.";
    
    public override bool AllowCycleTransition => false;

    public override bool IsOutgoingTransitionsReadonly => true;

    public override BaseTemplate BaseTemplate => BaseTemplate.Notification;
    
    public override SaveToAnnotationsPolicy SaveToAnnotationsPolicy => SaveToAnnotationsPolicy.IfChanged;

    /// <summary>
    /// Defaults mark the activity as initial and for setting state, with State "Start event"; no
    /// IsAutoSchemeUpdate entry is given.
    /// </summary>
    public override Dictionary<string, object> DefaultValues => new()
    {
        { "Name", "Start event" },
        { "State", "Start event" },
        { "IsForSetState", true },
        { "IsInitial", true },
        { "DisablePersistParameters", false },
        { "DisablePersistState", false },
        { "DisablePersistTransitionHistory", false},
    };


    public StartEvent(Func<bool> getDisabled) : base(getDisabled)
    {
    }

}
