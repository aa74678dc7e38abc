/*
 * Flattened view of one transition for an approval map: trigger command name, target activity
 * name, trigger type and classifier as names, and the command name localized for the current
 * culture.
 */
using System;
using System.Globalization;
using RenvoVio.Workflow.Core.Helpers;

namespace RenvoVio.Workflow.Core.Model.ApprovalMap
{
    public class TransitionDto
    {
        public string Command { get; set; }
        public string NextActivity { get; set; }
        public string Type { get; set; }
        public string Classifier { get; set; }
        public string LocalizedCommand { get; set; }

        private TransitionDto()
        {
        }
        public TransitionDto(TransitionDefinition transition, ProcessDefinition scheme)
        {
            Command = transition.Trigger.NameRef;
            NextActivity = transition.To.Name;
            Type = transition.Trigger.Type.Name();
            Classifier = transition.Classifier.Name();
            // A trigger without a command name gives "" instead of a scheme lookup.
            LocalizedCommand = string.IsNullOrEmpty(transition.Trigger.NameRef)
                ? ""
                : scheme.GetLocalizedCommandName(transition.Trigger.NameRef, CultureInfo.CurrentCulture);
        }
    }
}
