/*
 * Describes the message catch event element for the designer: its type key, templates and
 * defaults. It also declares one annotation parameter holding the command name.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using RenvoVio.Workflow.Core;

namespace RenvoVio.Workflow.BpmnPlugin.Elements;

public class MessageCatchEvent : BpmnActivityBase
{
    public const string CustomType = "BpmnMessageCatchEvent";
    /// <summary>
    /// MessageCatchEventBuildStep reads this annotation to choose the command that triggers the
    /// transition into its split gateway. The step fails when the value is empty.
    /// </summary>
    public const string CommandNameAnnotationName = "__commandName";

    public override string Type => CustomType;

    public override string SVGTemplate => "messagecatch";

    public override string Template => "customforms_bpmnplugin_messagecatch";

    public override string Title => "Message Catch Event";

    public override string Description => "Message Catch Event.";
    
    public override bool AllowCycleTransition => false;

    public override bool IsOutgoingTransitionsReadonly => true;

    /// <summary>
    /// Unlike the gateways, which use IfChanged, this element uses the IfNotExistsOnly annotation
    /// policy.
    /// </summary>
    public override SaveToAnnotationsPolicy SaveToAnnotationsPolicy => SaveToAnnotationsPolicy.IfNotExistsOnly;

    /// <summary>
    /// The command-name annotation is the only parameter listed.
    /// </summary>
    public override ImmutableHashSet<string> AnnotationActivityParameters => ImmutableHashSet.Create(CommandNameAnnotationName);

    /// <summary>
    /// Defaults set IsForSetState and IsAutoSchemeUpdate to true, with State "Message catch".
    /// </summary>
    public override Dictionary<string, object> DefaultValues => new()
    {
        { "Name", "Message catch" },
        { "State", "Message catch" },
        { "DisablePersistParameters", false },
        { "DisablePersistState", false },
        { "DisablePersistTransitionHistory", false},
        { "IsForSetState", true },
        { "IsAutoSchemeUpdate", true },
    };

    public MessageCatchEvent(Func<bool> getDisabled) : base(getDisabled)
    {
    }
}
