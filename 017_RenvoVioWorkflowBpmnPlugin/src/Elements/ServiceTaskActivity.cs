/*
 * Describes the service task element for the designer: its type key, templates, title and
 * defaults. Outgoing transitions are read-only, cycle transitions are disallowed, and the
 * Notification base template is used.
 */
using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Core;

namespace RenvoVio.Workflow.BpmnPlugin.Elements;

public class ServiceTaskActivity: BpmnActivityBase
{
    /// <summary>
    /// Unlike the other elements, this key is a static property rather than a const, so it cannot
    /// appear in constant contexts such as case labels. Extensions compares it with ==, which works
    /// either way.
    /// </summary>
    public static string CustomType => "BpmnServiceTask";

    public override string Type => CustomType;
    
    public override string SVGTemplate => "servicetask";

    public override string Template => "customforms_bpmnplugin_servicetask";
    
    public override string Title => "Service Task";

    public override string Description => "Service Task.";
    
    public override bool AllowCycleTransition => false;

    public override bool IsOutgoingTransitionsReadonly => true;

    public override BaseTemplate BaseTemplate => BaseTemplate.Notification;
    
    public override SaveToAnnotationsPolicy SaveToAnnotationsPolicy => SaveToAnnotationsPolicy.IfChanged;

    /// <summary>
    /// Defaults give an empty State, with IsForSetState and IsAutoSchemeUpdate false.
    /// </summary>
    public override Dictionary<string, object> DefaultValues => new()
    {
        { "Name", "Service task" },
        { "IsForSetState", false },
        { "IsAutoSchemeUpdate", false },
        { "State", string.Empty },
        { "DisablePersistParameters", false },
        { "DisablePersistState", false },
        { "DisablePersistTransitionHistory", false},
    };


    public ServiceTaskActivity(Func<bool> getDisabled) : base(getDisabled)
    {
    }

}
