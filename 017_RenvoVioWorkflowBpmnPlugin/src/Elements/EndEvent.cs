/*
 * Describes the end event element: a fixed type key, display templates, and the default settings
 * applied when one is placed on a scheme; it inherits its base's empty execution.
 */
using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Core;

namespace RenvoVio.Workflow.BpmnPlugin.Elements
{
    public class EndEvent : BpmnActivityBase
    {
        public const string CustomType = "BpmnEndEvent";

        public override string Type => CustomType;

        public override string SVGTemplate => "endevent";

        public override string Template => "customforms_bpmnplugin_endevent";

        public override string Title => "End Event";

        public override string Description => "End Event.";

        /// <summary>
        /// No transition may loop back into this element, and its outgoing transitions cannot be
        /// edited.
        /// </summary>
        public override bool AllowCycleTransition => false;
        public override bool IsOutgoingTransitionsReadonly => true;
        public override SaveToAnnotationsPolicy SaveToAnnotationsPolicy => SaveToAnnotationsPolicy.IfSpecified;

        /// <summary>
        /// A new dictionary is built on each read, so a caller that changes it does not affect
        /// later reads; the defaults mark the element as setting a state named "End event" and as
        /// final.
        /// </summary>
        public override Dictionary<string, object> DefaultValues => new Dictionary<string, object>
        {
            {"Name", "End event"},
            {"State", "End event"},
            {"IsForSetState", true},
            {"IsFinal", true},
            {"DisablePersistParameters", false},
            {"DisablePersistState", false},
            {"DisablePersistTransitionHistory", false},
        };

        public EndEvent(Func<bool> getDisabled) : base(getDisabled)
        {
        }
    }
}
