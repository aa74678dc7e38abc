/*
 * Merges the content of one process definition, schemeFrom, into another, schemeTo, in place, one
 * element kind at a time. Parameters, commands, timers and localization are matched by key and
 * then merged or rejected. Code actions, actors, activities and transitions are cloned under new
 * names. Regular inlining prefixes names with the inlining point and the source scheme name, while
 * the ForTemplate methods keep names and append _1, _2 and so on only on a clash. Problems are
 * added to a shared error list instead of stopping the merge. The code-action maps feed actors,
 * activities and transitions, and actor and activity results feed transitions, so the steps must
 * run in the order InlineTemplate uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Builder
{
    public static class SchemeInlineUtils
    {
        /// <summary>
        /// Adds a clone of each non-System parameter of schemeFrom when schemeTo has no parameter
        /// of that name, and otherwise merges it into the existing one. A failed merge adds one
        /// error and leaves the existing parameter unchanged.
        /// </summary>
        public static void InlineParameters(
            ProcessDefinition schemeTo,
            ProcessDefinition schemeFrom,
            List<string> errorsAccumulator)
        {
            foreach (var inlinedParameter in
                schemeFrom.Parameters.Where(p => p.Purpose != ParameterPurpose.System))
            {
                // Name matching is ordinal, so names that differ only in case count as different
                // parameters.
                var existedParameter = schemeTo.Parameters
                    .FirstOrDefault(ep => ep.Name.Equals(inlinedParameter.Name, StringComparison.Ordinal));
                if (existedParameter == null)
                {
                    schemeTo.Parameters.Add(inlinedParameter.Clone());
                    continue;
                }

                if (!TryMergeParameters(existedParameter, inlinedParameter))
                {
                    errorsAccumulator.Add($"Incompatible parameter {existedParameter.Name} in schemes {schemeTo.Name} and {schemeFrom.Name}");
                }
            }
        }
        
        /// <summary>
        /// The two checks run before any assignment, so a false result never changes target.
        /// </summary>
        private static bool TryMergeParameters(ParameterDefinition target, ParameterDefinition source)
        {
            if (target.Type != source.Type)
                return false;

            // Initial values must agree only when both sides set one; a null on either side is
            // filled from the other below.
            if (target.InitialValue != null && source.InitialValue != null && !target.InitialValue.Equals(source.InitialValue, StringComparison.Ordinal))
                return false;

            // Any purpose other than Temporary on the target wins. A Temporary target takes
            // whatever purpose the source declares, e.g. Temporary with no value merged with a
            // source holding "0" yields the source purpose and "0".
            if (target.Purpose == ParameterPurpose.Temporary)
                target.Purpose = source.Purpose;
            
            target.InitialValue ??= source.InitialValue;

            return true;
        }
        
        /// <summary>
        /// Uses the same match-or-merge pass as for parameters, keyed by command name. A new
        /// command is added as a clone, and an incompatible one adds an error.
        /// </summary>
        public static void InlineCommands(
            ProcessDefinition schemeTo,
            ProcessDefinition schemeFrom,
            List<string> errorsAccumulator)
        {
            foreach (var inlinedCommand in schemeFrom.Commands)
            {
                var existedCommand = schemeTo.Commands
                    .FirstOrDefault(ec => ec.Name.Equals(inlinedCommand.Name, StringComparison.Ordinal));
                if (existedCommand == null)
                {
                    schemeTo.Commands.Add(inlinedCommand.Clone());
                    continue;
                }

                if (!TryMergeCommand(existedCommand, inlinedCommand))
                {
                    errorsAccumulator.Add($"Incompatible command {existedCommand.Name} in schemes {schemeTo.Name} and {schemeFrom.Name}");
                }
            }
        }
        
        /// <summary>
        /// An empty input list means the command accepts any parameters. If both lists are empty
        /// nothing changes. If only target is empty, it receives clones of all source inputs. If
        /// only source is empty, target is kept. If both are set, inputs are merged by name, and
        /// inputs added before a conflicting one stay in target when false is returned.
        /// </summary>
        private static bool TryMergeCommand(CommandDefinition target, CommandDefinition source)
        {
            if (!target.InputParameters.Any())
            {
                //target accepts any parameters
                if (!source.InputParameters.Any()) //source also accepts any parameters
                {
                    return true;
                }

                foreach (var sourceInputParameter in source.InputParameters)
                {
                    target.InputParameters.Add(sourceInputParameter.Clone());
                }
                return true;
            }
            else
            {
                if (!source.InputParameters.Any())
                {
                    return true;
                }

                foreach (var inputParameter in source.InputParameters)
                {
                    var existedInputParameter = target.InputParameters
                        .FirstOrDefault(eip => eip.Name.Equals(inputParameter.Name, StringComparison.Ordinal));

                    if (existedInputParameter == null)
                    {
                        target.InputParameters.Add(inputParameter.Clone());
                        continue;
                    }

                    // The first incompatible input ends the merge of the whole command with false.
                    if (!TryMergeCommandInputParameter(existedInputParameter, inputParameter))
                        return false;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Two references are compatible when they point to parameters of the same name and, if
        /// both set a default, the defaults are equal under object Equals. IsRequired only ever
        /// turns on, so the result is required if either side is. An absent default is taken from
        /// the source.
        /// </summary>
        private static bool TryMergeCommandInputParameter(ParameterDefinitionReference target,
            ParameterDefinitionReference source)
        {
            if (!target.Parameter.Name.Equals(source.Parameter.Name, StringComparison.Ordinal))
                return false;

            if (target.DefaultValue != null && source.DefaultValue != null &&  !target.DefaultValue.Equals(source.DefaultValue))
                return false;
            
            if (!target.IsRequired)
                target.IsRequired = source.IsRequired;

            target.DefaultValue ??= source.DefaultValue;
            
            return true;
        }
        
        /// <summary>
        /// Timers are matched by ordinal name. An existing timer is never changed: the source timer
        /// must match it exactly or an error is added.
        /// </summary>
        public static void InlineTimers(
            ProcessDefinition schemeTo,
            ProcessDefinition schemeFrom,
            List<string> errorsAccumulator)
        {
            foreach (var inlinedTimer in schemeFrom.Timers)
            {
                var existedTimer = schemeTo.Timers
                    .FirstOrDefault(et => et.Name.Equals(inlinedTimer.Name, StringComparison.Ordinal));
                if (existedTimer == null)
                {
                    schemeTo.Timers.Add(inlinedTimer.Clone());
                    continue;
                }

                if (!TryMergeTimer(existedTimer, inlinedTimer))
                {
                    errorsAccumulator.Add($"Incompatible timer {existedTimer.Name} in schemes {schemeTo.Name} and {schemeFrom.Name}");
                }
            }
        }
        
        /// <summary>
        /// Compatibility needs equal type, equal NotOverrideIfExists and an ordinally equal value.
        /// Nothing is copied into target.
        /// </summary>
        private static bool TryMergeTimer(TimerDefinition target, TimerDefinition source)
        {
            if (target.Type != source.Type)
                return false;
            
            if (target.NotOverrideIfExists != source.NotOverrideIfExists)
                return false;

            if (!target.Value.Equals(source.Value, StringComparison.Ordinal))
                return false;
            
            return true;
        }
        
        /// <summary>
        /// A translation is identified by object name, culture and type together, so one object can
        /// hold entries for several cultures and types. An existing entry must match the source in
        /// IsDefault and value.
        /// </summary>
        public static void InlineLocalization(
            ProcessDefinition schemeTo,
            ProcessDefinition schemeFrom,
            List<string> errorsAccumulator)
        {
            foreach (var inlinedLocalization in schemeFrom.Localization)
            {
                var existedLocalization = schemeTo.Localization
                    .FirstOrDefault(el => el.ObjectName.Equals(inlinedLocalization.ObjectName, StringComparison.Ordinal) && el.Culture.Equals(inlinedLocalization.Culture, StringComparison.Ordinal) && el.Type == inlinedLocalization.Type);
                if (existedLocalization == null)
                {
                    schemeTo.Localization.Add(inlinedLocalization.Clone());
                    continue;
                }

                if (!TryMergeLocalization(existedLocalization, inlinedLocalization))
                {
                    errorsAccumulator.Add($"Incompatible localization {existedLocalization.Type:G} with name {existedLocalization.ObjectName} for {existedLocalization.Culture} culture in schemes {schemeTo.Name} and {schemeFrom.Name}");
                }
            }
        }
        
        private static bool TryMergeLocalization(Translation target, Translation source)
        {
            if (target.IsDefault != source.IsDefault)
                return false;

            if (!target.Value.Equals(source.Value, StringComparison.Ordinal))
                return false;
            
            return true;
        }

        /// <summary>
        /// Clones source code actions under a scheme-prefixed name and reports the renames in three
        /// maps: one for actions, one for conditions, and one shared by RuleGet and RuleCheck. An
        /// action not yet inlined, e.g. Check from scheme Sub, becomes Sub_Check. One already
        /// inlined keeps its name and adds no map entry. For a repeated original name the first
        /// mapping is kept.
        /// </summary>
        public static (Dictionary<string, string>
            ruleNameConversions, Dictionary<string, string> actionNameConversions,
            Dictionary<string, string> conditionNameConversions) InlineCodeActions(
                ProcessDefinition schemeTo,
                ProcessDefinition schemeFrom,
                List<string> errorsAccumulator)
        {
            Dictionary<string, string> ruleNameConversions = new Dictionary<string, string>();
            Dictionary<string, string> actionNameConversions = new Dictionary<string, string>();
            Dictionary<string, string> conditionNameConversions = new Dictionary<string, string>();
            foreach (var inlinedCodeAction in schemeFrom.CodeActions)
            {
                string newName = inlinedCodeAction.WasInlined
                    ? inlinedCodeAction.Name
                    : $"{schemeFrom.Name}_{inlinedCodeAction.Name}";
                string originalName = inlinedCodeAction.Name;
                // The rename is recorded before schemeTo is checked, so the maps also hold names
                // whose code action is reused or rejected below. References are then rewritten to
                // the existing Sub_Check.
                if (!newName.Equals(originalName, StringComparison.Ordinal))
                {
                    if(inlinedCodeAction.Type == CodeActionType.Action && !actionNameConversions.ContainsKey(originalName))
                        actionNameConversions.Add(originalName, newName);
                    else if (inlinedCodeAction.Type == CodeActionType.Condition && !conditionNameConversions.ContainsKey(originalName))
                        conditionNameConversions.Add(originalName, newName);
                    else if (inlinedCodeAction.Type == CodeActionType.RuleGet || inlinedCodeAction.Type == CodeActionType.RuleCheck)
                    {
                        if (!ruleNameConversions.ContainsKey(originalName))
                            ruleNameConversions.Add(originalName, newName);
                    }
                }

                // A same-named, same-typed code action that was itself inlined earlier is reused
                // instead of duplicated. A same-named one native to schemeTo is a conflict and
                // stays in place.
                if (schemeTo.CodeActions.Any(ca =>
                    ca.Name.Equals(newName, StringComparison.Ordinal) && ca.Type == inlinedCodeAction.Type &&
                    ca.WasInlined))
                    continue;
                else if (schemeTo.CodeActions.Any(ca =>
                    ca.Name.Equals(newName, StringComparison.Ordinal) && ca.Type == inlinedCodeAction.Type))
                    errorsAccumulator.Add($"Code action {originalName} type {inlinedCodeAction.Type} name conflict in schemes {schemeTo.Name} and {schemeFrom.Name}");
                else
                {
                    var cloned = inlinedCodeAction.Clone();
                    cloned.Name = newName;
                    // Provenance is set only on the first inlining, so OriginalName and
                    // OriginalSchemeCode keep pointing to the first source scheme through repeated
                    // inlining.
                    if (!cloned.WasInlined)
                    {
                        cloned.WasInlined = true;
                        cloned.OriginalName = originalName;
                        cloned.OriginalSchemeCode = schemeFrom.Name;
                    }
                    
                    schemeTo.CodeActions.Add(cloned);
                }
            }

            return (ruleNameConversions, actionNameConversions, conditionNameConversions);
        }

        /// <summary>
        /// In the template variant, names are kept unless another implementation already uses them.
        /// A same-named, same-typed action is reused when it came from this source scheme or has
        /// the same ActionCode. Otherwise the first free suffix is used: with Check and Check_1
        /// taken, the clone becomes Check_2. Only renamed actions enter the maps, and only once
        /// added.
        /// </summary>
        public static (Dictionary<string, string> ruleNameConversions, Dictionary<string, string>
            actionNameConversions, Dictionary<string, string> conditionNameConversions
            ) InlineCodeActionsForTemplate(
                ProcessDefinition schemeTo,
                ProcessDefinition schemeFrom,
                List<string> errorsAccumulator)
        {
            Dictionary<string, string> ruleNameConversions = new Dictionary<string, string>();
            Dictionary<string, string> actionNameConversions = new Dictionary<string, string>();
            Dictionary<string, string> conditionNameConversions = new Dictionary<string, string>();
            foreach (var inlinedCodeAction in schemeFrom.CodeActions)
            {
                string oldName = inlinedCodeAction.Name;

                string newName = inlinedCodeAction.Name;
                var existedCodeAction = schemeTo.CodeActions
                    .FirstOrDefault(ca =>
                        ca.Name.Equals(inlinedCodeAction.Name, StringComparison.Ordinal) &&
                        ca.Type == inlinedCodeAction.Type);

                if (existedCodeAction != null)
                {
                    //if not template has different implementation - resolve by new name
                    if (existedCodeAction.OriginalSchemeCode != schemeFrom.Name &&
                        !existedCodeAction.ActionCode.Equals(inlinedCodeAction.ActionCode, StringComparison.Ordinal))
                    {
                        int i = 0;
                        // The i < int.MaxValue bound ends the search. If no free suffix is found,
                        // an error is added and the action is skipped.
                        while (existedCodeAction != null && i < int.MaxValue)
                        {
                            i++;
                            newName = $"{oldName}_{i}";
                            existedCodeAction = schemeTo.CodeActions
                                .FirstOrDefault(ca =>
                                    ca.Name.Equals(newName, StringComparison.Ordinal) &&
                                    ca.Type == inlinedCodeAction.Type);
                        }

                        if (existedCodeAction != null)
                        {
                            errorsAccumulator.Add($"Code action {inlinedCodeAction.Name} type {inlinedCodeAction.Type} name conflict in schemes {schemeTo.Name} and {schemeFrom.Name}");
                            continue;
                        }
                    }
                    else
                        continue;
                }

                var cloned = inlinedCodeAction.Clone();
                cloned.Name = newName;
                if (!cloned.WasInlined)
                {
                    cloned.WasInlined = true;
                    // OriginalName is read here after the rename, so it holds the suffixed name.
                    cloned.OriginalName = cloned.Name;
                    cloned.OriginalSchemeCode = schemeFrom.Name;
                }
                schemeTo.CodeActions.Add(cloned);

                if (newName != oldName)
                {
                    switch (inlinedCodeAction.Type)
                    {
                        case CodeActionType.Action:
                            actionNameConversions.Add(oldName, newName);
                            break;
                        case CodeActionType.Condition:
                            conditionNameConversions.Add(oldName, newName);
                            break;
                        case CodeActionType.RuleGet:
                        case CodeActionType.RuleCheck:
                            if (!ruleNameConversions.ContainsKey(oldName))
                                ruleNameConversions.Add(oldName, newName);
                            break;
                    }
                }
            }

            return (ruleNameConversions, actionNameConversions, conditionNameConversions);
        }

        /// <summary>
        /// Clones every non-predefined actor under the same naming rule as InlineCodeActions, and
        /// points its Rule at the renamed rule when ruleNameConversions has one. The returned name
        /// map covers every renamed actor, but allActors holds only the clones added by this call,
        /// keyed by new name.
        /// </summary>
        public static (Dictionary<string, string> actorNameConversions, Dictionary<string, ActorDefinition> allActors)
            InlineActors(
                ProcessDefinition schemeTo,
                ProcessDefinition schemeFrom,
                Dictionary<string, string> ruleNameConversions,
                List<string> errorsAccumulator)
        {
            var actorNameConversion = new Dictionary<string, string>();
            var allActors = new Dictionary<string, ActorDefinition>();
            foreach (var inlinedActor in schemeFrom.Actors.Where(a => !a.IsPredefined))
            {
                string newName = inlinedActor.WasInlined ? inlinedActor.Name : $"{schemeFrom.Name}_{inlinedActor.Name}";
                string oldName = inlinedActor.Name;
                // This mapping is recorded before the conflict check. A reused or conflicting
                // actor can therefore be in the map but missing from allActors, so transitions
                // look such an actor up in schemeTo.
                if (!newName.Equals(oldName, StringComparison.Ordinal) && !actorNameConversion.ContainsKey(oldName))
                    actorNameConversion.Add(oldName, newName);

                // If an already inlined actor in schemeTo has the new name, it is reused. If a
                // native one has that name, it is a conflict. In both cases nothing is cloned.
                if (schemeTo.Actors.Any(a => a.Name.Equals(newName) && a.WasInlined))
                    continue;
                else if(schemeTo.Actors.Any(a => a.Name.Equals(newName)))
                    errorsAccumulator.Add("Actor " + oldName + " name conflict in schemes " + schemeTo.Name + " and " + schemeFrom.Name);
                else
                {
                    var cloned = inlinedActor.Clone();
                    cloned.Name = newName;
                    if (!cloned.WasInlined)
                    {
                        cloned.WasInlined = true;
                        cloned.OriginalName = oldName;
                        cloned.OriginalSchemeCode = schemeFrom.Name;
                    }
                    // Rule references are rewritten here, which is why code actions must be
                    // inlined before actors.
                    if (ruleNameConversions.TryGetValue(cloned.Rule, out var newRuleName))
                        cloned.Rule = newRuleName;
                    
                    schemeTo.Actors.Add(cloned);
                    allActors.Add(cloned.Name, cloned);
                }
            }
            return (actorNameConversion, allActors);
        }

        /// <summary>
        /// In the template variant, predefined actors are included and names are kept. An existing
        /// actor of the same name is reused only when it came from this source scheme, with no
        /// further comparison. Otherwise the first free suffix is used, so a taken Manager gives
        /// Manager_1. Only actors that were added and renamed enter actorNameConversions.
        /// </summary>
        public static (Dictionary<string, string> actorNameConversions, Dictionary<string, ActorDefinition> allActors)
            InlineActorsForTemplate(
                ProcessDefinition schemeTo,
                ProcessDefinition schemeFrom,
                Dictionary<string, string> ruleNameConversions,
                List<string> errorsAccumulator)
        {
            var actorNameConversion = new Dictionary<string, string>();
            var allActors = new Dictionary<string, ActorDefinition>();
            foreach (var inlinedActor in schemeFrom.Actors)
            {
                string oldName = inlinedActor.Name;
                string newName = inlinedActor.Name;
                var existedActor = schemeTo.Actors.FirstOrDefault(a => a.Name.Equals(inlinedActor.Name));
                if (existedActor != null)
                {
                    //if notTemplate has different implementation - resolve by new name
                    if (existedActor.OriginalSchemeCode == schemeFrom.Name)
                        continue;

                    int i = 0;
                    while (existedActor != null && i < int.MaxValue)
                    {
                        i++;
                        newName = $"{oldName}_{i}";
                        existedActor = schemeTo.Actors.FirstOrDefault(a => a.Name.Equals(newName));
                    }

                    if (existedActor != null)
                    {
                        errorsAccumulator.Add("Actor " + inlinedActor.Name + " in schemes " + schemeTo.Name + " and " + schemeFrom.Name);
                        continue;
                    }
                }

                var cloned = inlinedActor.Clone();
                cloned.Name = newName;
                if (!cloned.WasInlined)
                {
                    cloned.WasInlined = true;
                    cloned.OriginalName = cloned.Name;
                    cloned.OriginalSchemeCode = schemeFrom.Name;
                }

                if (ruleNameConversions.TryGetValue(cloned.Rule, out var newRuleName))
                    cloned.Rule = newRuleName;

                schemeTo.Actors.Add(cloned);
                allActors.Add(cloned.Name, cloned);

                if (newName != oldName)
                    actorNameConversion.Add(oldName, newName);
            }

            return (actorNameConversion, allActors);
        }

        /// <summary>
        /// Clones each source activity into schemeTo under the name from GetNewActivityName and
        /// returns what the transition step needs. This is the clones keyed by new name, a map from
        /// source name to new name, the final clones and the initial clone. A clashing name only
        /// adds an error, so that activity is missing from both dictionaries.
        /// </summary>
        public static (ActivityDefinition inlinedInitialActivity, List<ActivityDefinition> allInlinedFinalActivities,
                Dictionary<string, ActivityDefinition> allInlinedActivities, Dictionary<string, string> activityNameConversion
            ) InlineActivities(ProcessDefinition schemeTo, ProcessDefinition schemeFrom,
                string pointOfInlining, List<string> errorsAccumulator,
                string inlinedGroupName, string specificInlinedGroupName,
                Dictionary<string, string> actionNameConversions)
        {
            ActivityDefinition inlinedInitialActivity = null;
            List<ActivityDefinition> allInlinedFinalActivities = new List<ActivityDefinition>();
            Dictionary<string, ActivityDefinition> allInlinedActivities = new Dictionary<string, ActivityDefinition>();
            Dictionary<string, string> activityNameConversion = new Dictionary<string, string>();

            foreach (var inlinedActivity in schemeFrom.Activities)
            {
                string oldName = inlinedActivity.Name;
                string newName = GetNewActivityName(inlinedActivity, pointOfInlining, schemeFrom);

                if (schemeTo.Activities.Any(a => a.Name.Equals(newName, StringComparison.Ordinal)))
                {
                    var originalName = inlinedActivity.WasInlined ? inlinedActivity.OriginalName : inlinedActivity.Name;
                    errorsAccumulator.Add("Activity " + originalName + " name conflict in schemes " + schemeTo.Name + " and " + schemeFrom.Name);
                }
                else
                {
                    var clone = inlinedActivity.Clone();
                    // DesignerSettings is created when absent so the group assignments below have
                    // an object to write to. An inline-element group equal to inlinedGroupName is
                    // moved to specificInlinedGroupName.
                    clone.DesignerSettings ??= new DesignerSettings();
                    if (clone.DesignerSettings?.InlineElementSettings?.Group == inlinedGroupName && clone.DesignerSettings.InlineElementSettings!=null)
                        clone.DesignerSettings.InlineElementSettings.Group = specificInlinedGroupName;
                    
                    clone.Name = newName;
                    // Only a first-time inlining records the designer group, the provenance and
                    // FirstTimeInlineName. LastTimeInlineName below is updated on every inlining.
                    if (!clone.WasInlined)
                    {
                        clone.DesignerSettings.Group = specificInlinedGroupName;
                        clone.WasInlined = true;
                        clone.OriginalName = oldName;
                        clone.OriginalSchemeCode = schemeFrom.Name;
                        clone.FirstTimeInlineName = pointOfInlining;
                    }

                    clone.LastTimeInlineName = pointOfInlining;

                    // Action references in both the main and the pre-execution implementation are
                    // pointed at renamed code actions. Names without a map entry stay as they are.
                    foreach (var action in Enumerable.Concat(clone.Implementation, clone.PreExecutionImplementation))
                    {
                        if (actionNameConversions.TryGetValue(action.ActionName, out var newActionRefName))
                            action.ActionName = newActionRefName;
                    }

                    // A clone that is both final and initial is counted only as final. If several
                    // clones are initial, the last one in schemeFrom order is returned.
                    if (clone.IsFinal)
                    {
                        allInlinedFinalActivities.Add(clone);
                    }
                    else if (clone.IsInitial)
                    {
                        inlinedInitialActivity = clone;
                    }

                    allInlinedActivities.Add(clone.Name, clone);
                    activityNameConversion.Add(oldName, newName);
                    schemeTo.Activities.Add(clone);
                }
            }
            return (inlinedInitialActivity, allInlinedFinalActivities, allInlinedActivities, activityNameConversion);
        }
        
        /// <summary>
        /// In the template variant, names are kept unless taken in schemeTo and are then suffixed
        /// as in the other template methods. A name enters activityNameConversion only when it
        /// changed, while allInlinedActivities holds every clone under its final name.
        /// </summary>
        public static (ActivityDefinition inlinedInitialActivity, List<ActivityDefinition> allInlinedFinalActivities,
                Dictionary<string, ActivityDefinition> allInlinedActivities, Dictionary<string, string> activityNameConversion
            ) InlineActivitiesForTemplate(ProcessDefinition schemeTo, ProcessDefinition schemeFrom,
                List<string> errorsAccumulator,
                    Dictionary<string, string> actionNameConversions)
        {
            ActivityDefinition inlinedInitialActivity = null;
            List<ActivityDefinition> allInlinedFinalActivities = new List<ActivityDefinition>();
            Dictionary<string, ActivityDefinition> allInlinedActivities = new Dictionary<string, ActivityDefinition>();
            Dictionary<string, string> activityNameConversion = new Dictionary<string, string>();
            foreach (var inlinedActivity in schemeFrom.Activities)
            {
                string oldName = inlinedActivity.Name;
                string newName = inlinedActivity.Name;

                var existedActivity = schemeTo.Activities.FirstOrDefault(a => a.Name.Equals(newName, StringComparison.Ordinal));

                int i = 0;
                while (existedActivity != null && i < int.MaxValue)
                {
                    i++;
                    newName = $"{oldName}_{i}";
                    existedActivity = schemeTo.Activities.FirstOrDefault(a => a.Name.Equals(newName, StringComparison.Ordinal));
                }

                if (existedActivity != null)
                    errorsAccumulator.Add("Activity " + oldName + " name conflict in schemes " + schemeTo.Name + " and " + schemeFrom.Name);
                else
                {
                    var clone = inlinedActivity.Clone();
                    clone.Name = newName;
                    if (!clone.WasInlined)
                    {
                        clone.WasInlined = true;
                        clone.OriginalName = oldName;
                        clone.OriginalSchemeCode = schemeFrom.Name;
                    }

                    foreach (var action in Enumerable.Concat(clone.Implementation, clone.PreExecutionImplementation))
                    {
                        if (actionNameConversions.TryGetValue(action.ActionName, out var newActionRefName))
                            action.ActionName = newActionRefName;
                    }

                    if (clone.IsFinal)
                    {
                        allInlinedFinalActivities.Add(clone);
                    }
                    else if (clone.IsInitial)
                    {
                        // The check sees schemeTo's own activities plus clones added earlier in
                        // this loop. If an initial activity is already there, the clone loses its
                        // flag but is still returned as inlinedInitialActivity.
                        bool existTemplateInitial = schemeTo.Activities.Any(a => a.IsInitial);
                        if (existTemplateInitial)
                            clone.IsInitial = false;

                        inlinedInitialActivity = clone;
                    }

                    allInlinedActivities.Add(clone.Name, clone);

                    if (oldName != newName)
                        activityNameConversion.Add(oldName, newName);

                    schemeTo.Activities.Add(clone);
                }
            }
            return (inlinedInitialActivity, allInlinedFinalActivities, allInlinedActivities, activityNameConversion);
        }

        /// <summary>
        /// Builds an inlined name from the inlining point. Activity A from scheme Sub inlined at P
        /// becomes P_Sub_A. An activity already inlined, such as P_Sub_A inlined again at Q,
        /// becomes Q_P_Sub_A, because its scheme part is already in the name.
        /// </summary>
        public static string GetNewActivityName(ActivityDefinition inlinedActivity, string pointOfInlining,
            ProcessDefinition inlinedProcessDefinition)
        {
            if (!inlinedActivity.WasInlined)
                return pointOfInlining + "_" + inlinedProcessDefinition.Name + "_" + inlinedActivity.Name;
            else
                return pointOfInlining + "_" + inlinedActivity.Name;
        }

        /// <summary>
        /// Clones each transition under the same naming rule as activities, then rewires it to the
        /// cloned endpoints, renamed actors and renamed conditions. Endpoints resolve through
        /// activityNameConversion and then allClonedActivities, so both must have been inlined by
        /// InlineActivities at the same pointOfInlining.
        /// </summary>
        public static void InlineTransitions(ProcessDefinition schemeTo, ProcessDefinition schemeFrom,
            string pointOfInlining, List<string> errorsAccumulator,
            Dictionary<string, ActorDefinition> allActors, Dictionary<string, string> actorNameConversions,
            Dictionary<string, ActivityDefinition> allClonedActivities,
            Dictionary<string, string> activityNameConversion, Dictionary<string, string> conditionNameConversions)
        {
            foreach (var inlinedTransition in schemeFrom.Transitions)
            {
                string originalName = inlinedTransition.Name;

                string newName = inlinedTransition.WasInlined 
                    ? pointOfInlining + "_" + inlinedTransition.Name 
                    : pointOfInlining + "_" + schemeFrom.Name + "_" + inlinedTransition.Name;

                if (schemeTo.Transitions.Any(a => a.Name.Equals(newName, StringComparison.Ordinal)))
                {
                    var oldName = inlinedTransition.WasInlined
                        ? inlinedTransition.OriginalName
                        : inlinedTransition.Name;

                    errorsAccumulator.Add("Transition " + oldName + " name conflict in schemes " + schemeTo.Name +
                                          " and " + schemeFrom.Name);
                }
                else
                {
                    var newTransition = inlinedTransition.Clone();
                    newTransition.Name = newName;
                    if (!newTransition.WasInlined)
                    {
                        newTransition.WasInlined = true;
                        newTransition.OriginalName = originalName;
                        newTransition.OriginalSchemeCode = schemeFrom.Name;
                        newTransition.FirstTimeInlineName = pointOfInlining;
                    }

                    newTransition.LastTimeInlineName = pointOfInlining;

                    // Both lookups use indexers and throw KeyNotFoundException for an endpoint
                    // missing from either dictionary.
                    var fromName = activityNameConversion[inlinedTransition.From.Name];
                    var toName = activityNameConversion[inlinedTransition.To.Name];

                    newTransition.From = allClonedActivities[fromName];
                    newTransition.To = allClonedActivities[toName];
                    
                    foreach (var restriction in newTransition.Restrictions)
                    {
                        // A restriction's actor is swapped only for actors that were renamed. A
                        // renamed actor not in allActors is taken from the inlined actors of schemeTo.
                        if (actorNameConversions.TryGetValue(restriction.Actor.Name, out var newActorName))
                            restriction.Actor = allActors.TryGetValue(newActorName, out var newActor)
                                ? newActor
                                : schemeTo.Actors.FirstOrDefault(a => a.Name.Equals(newActorName) && a.WasInlined) ?? restriction.Actor;
                    }
                    
                    // Only conditions of type Action carry a code-action name. Those names go
                    // through conditionNameConversions, just as activity action names went through
                    // actionNameConversions.
                    foreach (var conditionDefinition in newTransition.Conditions.Where(c => c.Type == ConditionType.Action))
                    {
                        if (conditionNameConversions.TryGetValue(conditionDefinition.Action.ActionName, out var newConditionName))
                            conditionDefinition.Action.ActionName = newConditionName;
                    }

                    schemeTo.Transitions.Add(newTransition);
                }
            }
        }
        
        /// <summary>
        /// In the template variant, names are kept or suffixed as for activities. Endpoint names
        /// fall back to the source name when activityNameConversion has no entry, which matches
        /// InlineActivitiesForTemplate recording only changed names.
        /// </summary>
        public static void InlineTransitionsForTemplate(ProcessDefinition schemeTo, ProcessDefinition schemeFrom,
            List<string> errorsAccumulator,
            Dictionary<string, ActorDefinition> allActors, Dictionary<string, string> actorNameConversions,
            Dictionary<string, ActivityDefinition> allClonedActivities,
            Dictionary<string, string> activityNameConversion, Dictionary<string, string> conditionNameConversions)
        {
            foreach (var inlinedTransition in schemeFrom.Transitions)
            {
                string oldName = inlinedTransition.Name;

                string newName =  inlinedTransition.Name;

                var existedTransition = schemeTo.Transitions.FirstOrDefault(a => a.Name.Equals(newName, StringComparison.Ordinal));
                
                int i = 0;
                while (existedTransition !=null && i < int.MaxValue)
                {
                    i++;
                    newName = $"{oldName}_{i}";
                    existedTransition =  schemeTo.Transitions.FirstOrDefault(a => a.Name.Equals(newName, StringComparison.Ordinal));
                }

                if (existedTransition != null)
                {
                    errorsAccumulator.Add("Transition " + oldName+ " name conflict in schemes " + schemeTo.Name + " and " + schemeFrom.Name);
                }
                else
                {
                    var newTransition = inlinedTransition.Clone();
                    newTransition.Name = newName;
                    if (!newTransition.WasInlined)
                    {
                        newTransition.WasInlined = true;
                        newTransition.OriginalName = oldName;
                        newTransition.OriginalSchemeCode = schemeFrom.Name;
                    }

                    // newName is reused here as the out variable. The clone already received its
                    // name above, so after this point newName serves only the endpoint lookups.
                    var fromName = activityNameConversion.TryGetValue(inlinedTransition.From.Name, out newName) ? newName : inlinedTransition.From.Name;
                    var toName = activityNameConversion.TryGetValue(inlinedTransition.To.Name, out newName) ? newName : inlinedTransition.To.Name;

                    newTransition.From = allClonedActivities[fromName];
                    newTransition.To = allClonedActivities[toName];
                    
                    foreach (var restriction in newTransition.Restrictions)
                    {
                        // In the template path a rename is recorded only for an actor that was
                        // also added to allActors, so this indexer lookup uses the same key set.
                        if (actorNameConversions.TryGetValue(restriction.Actor.Name, out var newActorName))
                            restriction.Actor = allActors[newActorName];
                    }
                    
                    foreach (var conditionDefinition in newTransition.Conditions.Where(c => c.Type == ConditionType.Action))
                    {
                        if (conditionNameConversions.TryGetValue(conditionDefinition.Action.ActionName, out var newConditionName))
                            conditionDefinition.Action.ActionName = newConditionName;
                    }

                    schemeTo.Transitions.Add(newTransition);
                }
            }
        }

        /// <summary>
        /// Runs the template merge in dependency order. Keyed elements go first, then code actions,
        /// whose maps feed the later steps, then actors and activities, whose results feed
        /// transitions. Every step runs even after errors, so schemeTo may be partly changed when
        /// isSuccess is false.
        /// </summary>
        public static (bool isSuccess, List<string> errors) InlineTemplate(ProcessDefinition schemeTo,
            ProcessDefinition schemeFrom)
        {
            var errors = new List<string>();
            InlineParameters(schemeTo, schemeFrom, errors);
            InlineCommands(schemeTo, schemeFrom, errors);
            InlineTimers(schemeTo, schemeFrom, errors);
            InlineLocalization(schemeTo, schemeFrom, errors);
            var (ruleNameConversions, actionNameConversions, conditionNameConversions) =
                InlineCodeActionsForTemplate(schemeTo, schemeFrom, errors);
            var (actorNameConversions, allActors) =
                InlineActorsForTemplate(schemeTo, schemeFrom, ruleNameConversions, errors);

            var (inlinedInitialActivity, allInlinedFinalActivities, allInlinedActivities, activityNameConversion) =
                InlineActivitiesForTemplate(schemeTo, schemeFrom, errors, actionNameConversions);

            InlineTransitionsForTemplate(schemeTo, schemeFrom, errors,
                allActors, actorNameConversions, allInlinedActivities,
                activityNameConversion, conditionNameConversions);
            return (errors.Count == 0, errors);
        }
    }
}
