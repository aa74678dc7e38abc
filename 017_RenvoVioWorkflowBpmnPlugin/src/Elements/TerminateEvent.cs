/*
 * Describes the terminate event element for the designer: its type key, templates, title and
 * defaults. Outgoing transitions are read-only, cycle transitions are disallowed, and the
 * Notification base template is used.
 */
using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Core;

namespace RenvoVio.Workflow.BpmnPlugin.Elements;

public class TerminateEvent: BpmnActivityBase
{
    /// <summary>
    /// Extensions.IsTerminateEvent matches activities against this key.
    /// </summary>
    public const string CustomType = "BpmnTerminateEvent";

    public override string Type => CustomType;
    
    public override string SVGTemplate => "terminateevent";

    public override string Template => "customforms_bpmnplugin_terminateevent";
    
    public override string Title => "Terminate Event";

    public override string Description => "Terminate Event.";
    
    public override bool AllowCycleTransition => false;

    public override bool IsOutgoingTransitionsReadonly => true;

    public override BaseTemplate BaseTemplate => BaseTemplate.Notification;
        
    public override SaveToAnnotationsPolicy SaveToAnnotationsPolicy => SaveToAnnotationsPolicy.IfChanged;

    /// <summary>
    /// The values are typed object? here, unlike the other elements' object dictionaries. The
    /// defaults set IsFinal and IsForSetState to true, with State "Terminate event".
    /// </summary>
    public override Dictionary<string, object?> DefaultValues => new()
    {
        {"Name", "Terminate event"},
        {"State", "Terminate event"},
        { "IsForSetState", true },
        {"IsFinal", true},
        { "DisablePersistParameters", false },
        { "DisablePersistState", false },
        { "DisablePersistTransitionHistory", false},
    };


    public TerminateEvent(Func<bool> getDisabled) : base(getDisabled)
    {
    }
}
