/*
 * Describes the timer catch event element for the designer: its type key, templates, title and
 * defaults. It also declares one annotation parameter holding the timer name and uses the
 * IfNotExistsOnly annotation policy.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using RenvoVio.Workflow.Core;

namespace RenvoVio.Workflow.BpmnPlugin.Elements;

public class TimerCatchEvent : BpmnActivityBase
{
    /// <summary>
    /// IsImplicitParallelGateway includes this type among those treated as parallel gateways.
    /// </summary>
    public const string CustomType = "BpmnTimerCatchEvent";
    /// <summary>
    /// Annotation key for the timer name, listed below as the element's only annotation parameter.
    /// </summary>
    public const string TimerNameAnnotationName = "__timerName";

    public override string Type => CustomType;

    public override string SVGTemplate => "timercatch";

    public override string Template => "customforms_bpmnplugin_timercatch";

    public override string Title => "Timer Catch Event";

    public override string Description => "Timer Catch Event.";
    
    public override bool AllowCycleTransition => false;

    public override bool IsOutgoingTransitionsReadonly => true;

    public override BaseTemplate BaseTemplate => BaseTemplate.Notification;
        
    public override SaveToAnnotationsPolicy SaveToAnnotationsPolicy => SaveToAnnotationsPolicy.IfNotExistsOnly;

    public override ImmutableHashSet<string> AnnotationActivityParameters => ImmutableHashSet.Create(TimerNameAnnotationName);

    /// <summary>
    /// Defaults set IsForSetState and IsAutoSchemeUpdate to true, with State "Timer catch",
    /// matching the message catch event.
    /// </summary>
    public override Dictionary<string, object> DefaultValues => new()
    {
        { "Name", "Timer catch" },
        { "State", "Timer catch" },
        { "DisablePersistParameters", false },
        { "DisablePersistState", false },
        { "DisablePersistTransitionHistory", false},
        { "IsForSetState", true },
        { "IsAutoSchemeUpdate", true },
    };

    public TimerCatchEvent(Func<bool> getDisabled) : base(getDisabled)
    {
    }
}
