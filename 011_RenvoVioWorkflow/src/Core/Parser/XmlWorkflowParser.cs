/*
 * Reads a workflow scheme held as an XML element tree and turns each section (timers, actors,
 * localization, parameters, commands, comments, activities, code actions, transitions) into model
 * definitions, mostly by reading attributes of child elements through the small static GetSingle*
 * helpers at the end of the class. Most Parse* methods return an empty list when their section is
 * missing; parameters still get the built-in defaults, and a missing Activities section throws.
 * Later sections resolve names against earlier results: commands look up parameters by name, and
 * transitions look up activities, commands, timers and actors, so those lists must be parsed first
 * and passed in. The string overload of Parse turns text into an XElement and hands it to the
 * XElement overload.
 */
#pragma warning disable CA1031 // Do not catch general exception types

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Parser
{
    /// <summary>
    /// Holds no fields; every method works only on the elements and lists passed to it.
    /// </summary>
    public class XmlWorkflowParser : WorkflowParser<XElement>
    {
        /// <summary>
        /// Builds one TimerDefinition per child of the Timers section, in document order, from the
        /// Name, Type, Value and NotOverrideIfExists attributes passed as raw strings.
        /// TimerDefinition.Create receives null for any missing attribute and does any conversion.
        /// </summary>
        public override List<TimerDefinition> ParseTimers(XElement schemeMedium)
        {
            if (schemeMedium == null)
            {
                throw new ArgumentNullException(nameof(schemeMedium));
            }

            // The section is found through the SingleOrDefault string extension on XElement; a
            // null result means the scheme declares no timers.
            var timersElement = schemeMedium.SingleOrDefault("Timers");

            if (timersElement == null)
            {
                return new List<TimerDefinition>();
            }

            // Every child element counts as a timer, whatever its element name.
            return timersElement.Elements().ToList().Select(element => TimerDefinition.Create(GetName(element), GetTypeString(element), GetValue(element), GetNotOverrideIfExists(element))).ToList();
        }

        public override List<ActorDefinition> ParseActors(XElement schemeMedium)
        {
            if (schemeMedium == null)
            {
                throw new ArgumentNullException(nameof(schemeMedium));
            }

            var actorsElement = schemeMedium.SingleOrDefault("Actors");

            if (actorsElement == null)
            {
                return new List<ActorDefinition>();
            }

            // Keyed by actor name so that a repeated name is caught. For example, two children
            // both carrying Name="Manager" make the second one raise ArgumentException naming
            // Manager.
            var result = new Dictionary<string, ActorDefinition>();

            foreach (var element in actorsElement.Elements().ToList())
            {
                var e = ActorDefinition.Create(GetName(element), GetRule(element), GetValue(element), GetIsValueExpression(element));
                // Inlining metadata is copied as found; WasInlined stays false unless the
                // attribute parses as a boolean true.
                e.OriginalName = GetSingleValue("OriginalName", element);
                e.OriginalSchemeCode = GetSingleValue("OriginalSchemeCode", element);
                e.WasInlined = GetSingleBooleanValue("WasInlined", element);

                if (result.ContainsKey(e.Name))
                {
                    throw new ArgumentException("Actor with name " + e.Name + " already was defined in scheme.");
                }

                result.Add(e.Name, e);
            }

            return result.Values.ToList();
        }

        /// <summary>
        /// Each child of Localization becomes one Translation built from ObjectName, Type, Culture,
        /// Value and IsDefault, all passed as raw strings. Duplicate translations are not checked
        /// here.
        /// </summary>
        public override List<Translation> ParseLocalization(XElement schemeMedium)
        {
            if (schemeMedium == null)
            {
                throw new ArgumentNullException(nameof(schemeMedium));
            }

            var localizationElement = schemeMedium.SingleOrDefault("Localization");
            var result = new List<Translation>();

            if (localizationElement == null)
            {
                return result;
            }

            foreach (var element in localizationElement.Elements().ToList())
            {
                var translation = Translation.Create(GetObjectName(element), GetTypeString(element), GetCulture(element), GetValue(element), GetIsDefault(element));
                result.Add(translation);
            }

            return result;
        }

        /// <summary>
        /// Returns the scheme's own parameters followed by the built-in default parameters. In Soft
        /// parsing mode, true is passed as the last argument to ParameterDefinition.Create; Strict
        /// passes false.
        /// </summary>
        public override List<ParameterDefinition> ParseParameters(XElement schemeMedium, SchemeParsingType schemeParsingType = SchemeParsingType.Strict)
        {
            if (schemeMedium == null)
            {
                throw new ArgumentNullException(nameof(schemeMedium));
            }

            var parameterslElement = schemeMedium.SingleOrDefault("Parameters");
            var result = new List<ParameterDefinition>();

            if (parameterslElement != null)
            {
                foreach (var element in parameterslElement.Elements().ToList())
                {
                    ParameterDefinition item;
                    // The presence of a Purpose attribute selects the Create overload that takes a
                    // purpose; otherwise the overload without it is used.
                    if (element.Attributes("Purpose").Count() == 1)
                    {
                        // The Type attribute is mandatory: Single throws InvalidOperationException
                        // when it is missing.
                        item = 
                            ParameterDefinition.Create(GetName(element),
                                element.Attributes("Type").Single().Value,
                                element.Attributes("Purpose").Single().Value, GetInitialValue(element),
                                schemeParsingType == SchemeParsingType.Soft);
                    }
                    else
                    {
                        item = ParameterDefinition.Create(GetName(element),
                            element.Attributes("Type").Single().Value, GetInitialValue(element), schemeParsingType == SchemeParsingType.Soft);
                    }
                    result.Add(item);
                }
            }

            // Defaults are appended even when the Parameters section is absent, and always after
            // the scheme's own entries. A first-match lookup by name, as in ParseCommands,
            // therefore finds a scheme parameter before a default one with the same name.
            result.AddRange(DefaultDefinitions.DefaultParameters);

            return result;
        }

        /// <summary>
        /// Needs the parameter definitions already parsed, since each command input refers to a
        /// parameter by name.
        /// </summary>
        public override List<CommandDefinition> ParseCommands(XElement schemeMedium, 
            List<ParameterDefinition> parameterDefinitions)
        {
            if (schemeMedium == null)
            {
                throw new ArgumentNullException(nameof(schemeMedium));
            }

            if (parameterDefinitions == null)
            {
                throw new ArgumentNullException(nameof(parameterDefinitions));
            }

            var commandsElement = schemeMedium.SingleOrDefault("Commands");
            var result = new List<CommandDefinition>();

            if (commandsElement == null)
            {
                return result;
            }

            // Copied into a local list that the per-input lookups below search.
            var parameters = parameterDefinitions.ToList();

            foreach (var element in commandsElement.Elements().ToList())
            {
                var commandDefinition = CommandDefinition.Create(GetName(element));
                commandDefinition.Comment = GetComment(element);

                // More than one InputParameters child makes SingleOrDefault throw
                // InvalidOperationException; none leaves the command without inputs.
                var parametersElement = element.Elements("InputParameters").SingleOrDefault();

                if (parametersElement != null)
                {
                    foreach (var xmlInputParameter in parametersElement.Elements())
                    {
                        // NameRef links the input to a parameter definition, while Name on the
                        // same element becomes the reference's own name, so a command can expose a
                        // parameter under a different name.
                        var pd = parameters.FirstOrDefault(p => p.Name == GetNameRef(xmlInputParameter));
                        if (pd == null)
                        {
                            // An unknown NameRef makes the scheme invalid. For example,
                            // NameRef="Amount" with no parameter named Amount on command Approve
                            // gives "Command Approve: parameter 'Amount' not found".
                            throw new SchemeNotValidException(
                                $"Command {commandDefinition.Name}: parameter '{GetNameRef(xmlInputParameter)}' not found");
                        }

                        var defaultValue = GetDefaultValue(xmlInputParameter);

                        // IsRequired is false unless the attribute parses as true; DefaultValue is
                        // kept as the raw attribute string, or null when absent.
                        commandDefinition.InputParameters.Add
                        (
                            new ParameterDefinitionReference()
                            {
                                Name = GetName(xmlInputParameter),
                                IsRequired = GetIsRequired(xmlInputParameter),
                                DefaultValue = defaultValue,
                                Parameter = pd,
                                Comment = GetComment(xmlInputParameter)
                            }
                        );
                    }
                }

                result.Add(commandDefinition);
            }

            return result;
        }

        public override List<CommentDefinition> ParseComments(XElement schemeMedium)
        {
            if (schemeMedium == null)
            {
                throw new ArgumentNullException(nameof(schemeMedium));
            }

            var commentElement = schemeMedium.SingleOrDefault("Comments");
            var result = new List<CommentDefinition>();

            if (commentElement != null)
            {
                foreach (var element in commentElement.Elements().ToList())
                {
                    var comment = new CommentDefinition
                    {
                        Name = GetSingleValue("Name", element),
                        Value = GetSingleValue("Value", element),
                        BoldText = GetSingleBooleanValue("BoldText", element),
                        ItalicText = GetSingleBooleanValue("ItalicText", element),
                        UnderlineText = GetSingleBooleanValue("UnderlineText", element),
                        LineThroughText = GetSingleBooleanValue("LineThroughText", element),
                        FontSize = GetSingleIntegerValue("FontSize", element),
                        Rotation = Convert.ToDouble(GetSingleValue("Rotation", element), System.Globalization.CultureInfo.InvariantCulture),
                        Width = Convert.ToDouble(GetSingleValue("Width", element), System.Globalization.CultureInfo.InvariantCulture),
                        Alignment = GetSingleValue("Alignment", element),
                        DesignerSettings = GetDesignerSettings(element),
                    };

                    result.Add(comment);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the CalendarName attribute of the element passed in; null when absent.
        /// </summary>
        public override string GetCalendarName(XElement schemeMedium)
        {
            return GetSingleValue("CalendarName", schemeMedium);
        }

        public override List<ActivityDefinition> ParseActivities(XElement schemeMedium)
        {
            if (schemeMedium == null)
            {
                throw new ArgumentNullException(nameof(schemeMedium));
            }

            var activitiesElement = schemeMedium.SingleOrDefault("Activities");

            // Unlike the other sections, activities are mandatory: a scheme without an Activities
            // section throws ArgumentNullException.
            if (activitiesElement == null)
            {
                throw new ArgumentNullException("");
            }

            var res = new List<ActivityDefinition>();

            foreach (var activityElement in activitiesElement.Elements().ToList())
            {
                ActivityDefinition activity;

                // An element named Inline becomes an inline activity that refers to another scheme
                // by its SchemeCode attribute. It gets only a name, designer settings, annotations
                // and the user comment: no state flags, timeouts, handlers or actions.
                if (activityElement.Name == "Inline")
                {
                    activity = ActivityDefinition.CreateInlineActivity(GetName(activityElement), GetSingleValue("SchemeCode", activityElement));
                    activity.DesignerSettings = GetDesignerSettings(activityElement);
                    activity.Annotations = GetAnnotations(activityElement);
                }
                else
                {
                    // The state and flag attributes are passed as raw strings;
                    // ActivityDefinition.Create does the conversion.
                    activity = ActivityDefinition.Create
                    (
                        GetName(activityElement),
                        GetState(activityElement),
                        GetIsInitial(activityElement),
                        GetIsFinal(activityElement),
                        GetIsForSetState(activityElement),
                        GetIsAutoSchemeUpdate(activityElement),
                        GetDisablePersist(activityElement),
                        GetDisablePersistState(activityElement),
                        GetDisablePersistTransitionHistory(activityElement),
                        GetDisablePersistParameters(activityElement)
                    );

                    // Metadata recorded when activities come from an inlined scheme is read back
                    // here unchanged.
                    activity.OriginalName = GetSingleValue("OriginalName", activityElement);
                    activity.OriginalSchemeCode = GetSingleValue("OriginalSchemeCode", activityElement);
                    activity.WasInlined = GetSingleBooleanValue("WasInlined", activityElement);
                    activity.LastTimeInlineName = GetSingleValue("LastTimeInlineName", activityElement);
                    activity.FirstTimeInlineName = GetSingleValue("FirstTimeInlineName", activityElement);
                    activity.ExecutionTimeout = GetExecutionTimeout(activityElement);
                    activity.IdleTimeout = GetIdleTimeout(activityElement);
                    activity.ExceptionsHandlers = GetExceptionsHandlers(activityElement);
                    activity.DesignerSettings = GetDesignerSettings(activityElement);
                    activity.Annotations = GetAnnotations(activityElement);

                    // At most one Implementation child is allowed, since Single throws
                    // InvalidOperationException if there are two. Its children become actions in
                    // document order, each carrying its Order attribute as a string.
                    var actionsElement = activityElement.Elements("Implementation").ToList();
                    if (actionsElement.Any())
                    {
                        var actionElements = actionsElement.Single().Elements();
                        foreach (var actionElement in actionElements)
                        {
                            activity.AddAction(ParseActionDefinitionReference(actionElement));
                        }
                    }

                    // Same rules as Implementation, for actions added through
                    // AddPreExecutionAction.
                    var preActionsElement = activityElement.Elements("PreExecutionImplementation").ToList();
                    if (preActionsElement.Any())
                    {
                        var preActionElements = preActionsElement.Single().Elements();
                        foreach (var preActionElement in preActionElements)
                        {
                            activity.AddPreExecutionAction(ParseActionDefinitionReference(preActionElement));
                        }
                    }
                }

                // UserComment is read from a child element's text rather than an attribute, so it
                // can hold CDATA or multi-line text; it applies to both inline and ordinary
                // activities.
                activity.UserComment = GetSingleCDataValue("UserComment", activityElement);
                res.Add(activity);
            }

            return res;
        }

        /// <summary>
        /// An IsSystem attribute that parses as true yields a system reference; a missing or
        /// unparseable value yields an ordinary one. Both carry NameRef, the Order string and the
        /// text of the first ActionParameter child.
        /// </summary>
        private static ActionDefinitionReference ParseActionDefinitionReference(XElement element)
        {
            if (!GetIsSystem(element))
            {
                return ActionDefinitionReference.Create(GetNameRef(element),GetOrder(element), GetParameter(element));
            }
            return ActionDefinitionReference.CreateSystem(GetNameRef(element), GetOrder(element), GetParameter(element));
        }

        /// <summary>
        /// Returns null when the activity has no ExecutionTimeout child. RetryCount is set only
        /// when its attribute exists: "3" gives 3, while "three" makes int.Parse throw
        /// FormatException. Without the attribute, RetryCount keeps whatever value ActivityTimeout
        /// starts with.
        /// </summary>
        public override ActivityTimeout GetExecutionTimeout(XElement schemeMedium)
        {
            var executionTimeoutElement = schemeMedium.Element("ExecutionTimeout");

            if (executionTimeoutElement == null)
            {
                return null;
            }

            var timeout = new ActivityTimeout {Type = HelperEnum.GetValue<ActivityTimeoutType>(GetSingleValue("Type", executionTimeoutElement), true, true), 
                                               Timer = GetSingleValue("Timer", executionTimeoutElement),
                                               NameForSet = GetSingleValue("NameForSet", executionTimeoutElement)};

            var retryCountStr = GetSingleValue("RetryCount", executionTimeoutElement);
            if (retryCountStr != null)
            {
                timeout.RetryCount = int.Parse(retryCountStr);
            }

            return timeout;
        }

        /// <summary>
        /// Same reading rules as GetExecutionTimeout, applied to the IdleTimeout child.
        /// </summary>
        public override ActivityTimeout GetIdleTimeout(XElement schemeMedium)
        {
            var idleTimeoutElement = schemeMedium.Element("IdleTimeout");

            if (idleTimeoutElement == null)
            {
                return null;
            }

            var timeout = new ActivityTimeout
            {
                Type = HelperEnum.GetValue<ActivityTimeoutType>(GetSingleValue("Type", idleTimeoutElement), true, true),
                Timer = GetSingleValue("Timer", idleTimeoutElement),
                NameForSet = GetSingleValue("NameForSet", idleTimeoutElement)
            };

            var retryCountStr = GetSingleValue("RetryCount", idleTimeoutElement);
            if (retryCountStr != null)
            {
                timeout.RetryCount = int.Parse(retryCountStr);
            }

            return timeout;
        }

        /// <summary>
        /// Each child of ExceptionsHandlers becomes one handler. The Exceptions attribute is passed
        /// with the ", " separator to HelperParser.SplitWithTrim. RetryCount and Order fall back to
        /// 0 when missing or not integers.
        /// </summary>
        public override List<ActivityExceptionsHandler> GetExceptionsHandlers(XElement schemeMedium)
        {
            var exceptionsHandlersElement = schemeMedium.Element("ExceptionsHandlers");
            var exceptionsHandlers = new List<ActivityExceptionsHandler>();

            if (exceptionsHandlersElement == null)
            {
                return exceptionsHandlers;
            }

            foreach (var exceptionsHandlerElement in exceptionsHandlersElement.Elements())
            {
                var exceptionsHandler = new ActivityExceptionsHandler
                {
                    Type = HelperEnum.GetValue<ActivityExceptionsHandlerType>(GetSingleValue("Type", exceptionsHandlerElement), true, true),
                    NameForSet = GetSingleValue("NameForSet", exceptionsHandlerElement),
                    Exceptions =
                        HelperParser.SplitWithTrim(GetSingleValue("Exceptions", exceptionsHandlerElement), ", "),
                    RetryCount = GetSingleIntegerValue("RetryCount", exceptionsHandlerElement),
                    Order = GetSingleIntegerValue("Order", exceptionsHandlerElement)
                };

                exceptionsHandlers.Add(exceptionsHandler);
            }

            return exceptionsHandlers;
        }
        
        public override List<CodeActionDefinition> ParseCodeActions(XElement schemeMedium)
        {
            if (schemeMedium == null)
            {
                throw new ArgumentNullException(nameof(schemeMedium));
            }

            var actionsElement = schemeMedium.SingleOrDefault("CodeActions");

            if (actionsElement != null)
            {
                // The Select is evaluated lazily by the final ToList. Definitions whose ActionCode
                // ends up null or empty are dropped after creation, so a declared code action
                // without a body is left out of the result.
                return actionsElement.Elements().Select(element =>
                   {
                       // ActionCode, Usings and ExcludedUsings come from child element text; each
                       // is null when its element is missing.
                       var action = GetActionCode(element);
                       var usings = GetUsings(element);
                       var exclutedUsings = GetExcludedUsings(element);
                       var actionParameters = GetCodeActionParameters(element);

                       // IsGlobal, Type and IsAsync are passed as raw attribute strings for
                       // CodeActionDefinition.Create to interpret.
                       var act = CodeActionDefinition.Create(GetName(element), usings, exclutedUsings, action, GetIsGlobal(element), GetTypeString(element), GetIsAsync(element), actionParameters);
                       act.OriginalName = GetSingleValue("OriginalName", element);
                       act.OriginalSchemeCode = GetSingleValue("OriginalSchemeCode", element);
                       act.WasInlined = GetSingleBooleanValue("WasInlined", element);
                       return act;
                   })
                          .Where(ac => !string.IsNullOrEmpty(ac.ActionCode)) 
                          .ToList();
             }

            return new List<CodeActionDefinition>();
        }
        
        /// <summary>
        /// Needs the activities, commands, timers and actors parsed earlier, because transitions
        /// refer to all of them by name.
        /// </summary>
        public override List<TransitionDefinition> ParseTransitions(XElement schemeMedium, List<ActorDefinition> actorDefinitions, List<CommandDefinition> commandDefinitions, List<ActivityDefinition> activityDefinitions, List<TimerDefinition> timerDefinitions)
        {
            if (schemeMedium == null)
            {
                throw new ArgumentNullException(nameof(schemeMedium));
            }

            if (commandDefinitions == null)
            {
                throw new ArgumentNullException(nameof(commandDefinitions));
            }

            if (activityDefinitions == null)
            {
                throw new ArgumentNullException(nameof(activityDefinitions));
            }

            var transitionsElement = schemeMedium.SingleOrDefault( "Transitions");
            var result = new List<TransitionDefinition>();

            if (transitionsElement == null)
            {
                return result;
            }

            var commands= commandDefinitions.ToList();
            var activities = activityDefinitions.ToList();

            var actors = actorDefinitions.ToList();
            var timers = timerDefinitions.ToList();

            foreach (var transitionElement in transitionsElement.Elements().ToList())
            {
                // From and To must each name exactly one parsed activity; Single throws
                // InvalidOperationException when none or several match.
                var fromAct = activities.Single(ad=>ad.Name == GetFrom(transitionElement));
                var toAct = activities.Single(ad => ad.Name == GetTo(transitionElement));

                TriggerDefinition trigger = null;
                var triggersElement = transitionElement.Element("Triggers");
                // Only the first Trigger inside Triggers is read, and any further triggers are
                // ignored. The null-conditional access makes a missing Triggers element mean no
                // trigger.
                var triggerElement = triggersElement?.Element("Trigger");

                if (triggerElement != null)
                {
                    trigger = TriggerDefinition.Create(GetTypeString(triggerElement));
                    var nameRef = GetNameRef(triggerElement);

                    // NameRef is resolved according to the trigger type: a Command trigger
                    // searches the commands and a Timer trigger searches the timers. With no match
                    // the reference stays null instead of throwing, while duplicate names make
                    // SingleOrDefault throw. Other trigger types ignore NameRef.
                    if (nameRef != null)
                    {
                        if (trigger.Type == TriggerType.Command)
                        {
                            trigger.Command = commands.SingleOrDefault(cd => cd.Name == nameRef);
                        }
                        else if(trigger.Type == TriggerType.Timer)
                        {
                            trigger.Timer = timers.SingleOrDefault(cd => cd.Name == nameRef);
                        }
                    }
                }

                var conditions = new List<ConditionDefinition>();
                var conditionsElement = transitionElement.Element("Conditions");

                if (conditionsElement != null)
                {
                    // Only children named Condition are read. Their Type is parsed
                    // case-insensitively by ToEnum, and an unknown type throws an Exception
                    // reading "Unable to parse …".
                    foreach (var conditionElement in conditionsElement.Elements("Condition"))
                    {
                        var type = GetType<ConditionType>(conditionElement);
                        switch (type)
                        {
                            case ConditionType.Always: conditions.Add(ConditionDefinition.Always); break;
                            case ConditionType.Otherwise: conditions.Add(ConditionDefinition.Otherwise); break;
                            case ConditionType.Action:
                                     // An action condition wraps a single action reference created
                                     // with the fixed order "0".
                                     var action = ActionDefinitionReference.Create(GetNameRef(conditionElement),"0", GetParameter(conditionElement));
                                     // ConditionInversion is false unless it parses as true;
                                     // ResultOnPreExecution is null unless it is a valid boolean.
                                     conditions.Add(ConditionDefinition.CreateActionCondition(action, GetConditionInversion(conditionElement), GetResultOnPreExecution(conditionElement)));
                                     break;
                            case ConditionType.Expression:
                                conditions.Add(ConditionDefinition.CreateExpressionCondition(GetConditionExpression(conditionElement), GetConditionInversion(conditionElement), GetResultOnPreExecution(conditionElement)));
                                     break;
                        }
                    }
                }

                // Classifier and the three concatenation attributes go through GetEnum, which
                // returns default(T), the zero value, when an attribute is missing or does not
                // exactly match a member name.
                var transition = TransitionDefinition.Create(GetName(transitionElement),
                                                             GetEnum<TransitionClassifier>("Classifier", transitionElement),
                                                             GetEnum<ConcatenationType>("AllowConcatenationType", transitionElement),
                                                             GetEnum<ConcatenationType>("RestrictConcatenationType", transitionElement),
                                                             GetEnum<ConcatenationType>("ConditionsConcatenationType", transitionElement),
                                                             fromAct, toAct, trigger, conditions);

                // Subprocess settings are read only when IsFork parses as true; otherwise any
                // subprocess attributes on the element are ignored.
                var isFork = GetSingleBooleanValue("IsFork", transitionElement);

                if (isFork)
                {
                    // SetSubprocessSettings returns the transition to keep, so the variable is
                    // reassigned before the assignments that follow are applied.
                    transition = transition.SetSubprocessSettings(
                        GetSingleCDataValue("SubprocessName", transitionElement),
                        GetSingleCDataValue("SubprocessId", transitionElement),
                        GetSingleBooleanValue("MergeViaSetState", transitionElement),
                        GetSingleBooleanValue("DisableParentStateControl", transitionElement),
                        GetEnum<SubprocessInOutDefinition>("SubprocessInOutDefinition", transitionElement),
                        GetEnum<SubprocessStartupType>("SubprocessStartupType", transitionElement),
                        GetEnum<SubprocessStartupParameterCopyStrategy>("SubprocessStartupParameterCopyStrategy", transitionElement),
                        GetEnum<SubprocessFinalizeParameterMergeStrategy>("SubprocessFinalizeParameterMergeStrategy", transitionElement),
                        GetSingleValue("SubprocessSpecifiedParameters", transitionElement));
                }

                transition.InlinedFinalActivityName = GetSingleValue("InlinedFinalActivityName", transitionElement);
                transition.OriginalName = GetSingleValue("OriginalName", transitionElement);
                transition.OriginalSchemeCode = GetSingleValue("OriginalSchemeCode", transitionElement);
                transition.WasInlined = GetSingleBooleanValue("WasInlined", transitionElement);
                transition.LastTimeInlineName = GetSingleValue("LastTimeInlineName", transitionElement);
                transition.FirstTimeInlineName = GetSingleValue("FirstTimeInlineName", transitionElement);
                transition.UserComment = GetSingleCDataValue("UserComment", transitionElement);
                transition.DesignerSettings = GetDesignerSettings(transitionElement);
                transition.Annotations = GetAnnotations(transitionElement);
                // Each Restriction's NameRef must name a parsed actor, otherwise
                // SchemeNotValidException reports "Actor X not found". Its Type attribute is
                // passed on as a string.
                var restrictionsElement = transitionElement.Element("Restrictions");
                if (restrictionsElement != null)
                {
                    foreach (var element in restrictionsElement.Elements("Restriction"))
                    {
                        var actor = actors.FirstOrDefault(ad => ad.Name == GetNameRef(element));

                        if (actor == null)
                        {
                            throw new SchemeNotValidException(string.Format("Actor {0} not found", GetNameRef(element)));
                        }

                        transition.AddRestriction(RestrictionDefinition.Create(GetTypeString(element), actors.Single(ad => ad.Name == GetNameRef(element))));
                    }
                }

                result.Add(transition);
            }

            return result;
        }

        /// <summary>
        /// The scheme code is the Name attribute of the root element.
        /// </summary>
        public override string GetSchemeCode(XElement schemeMedium)
        {
            return GetName(schemeMedium);
        }

        /// <summary>
        /// False when the attribute is missing or not a boolean.
        /// </summary>
        public override bool GetCanBeInlined(XElement schemeMedium)
        {
            return GetSingleBooleanValue("CanBeInlined", schemeMedium);
        }

        /// <summary>
        /// False when the attribute is missing or not a boolean.
        /// </summary>
        public override bool GetLogEnabled(XElement schemeMedium)
        {
            return GetSingleBooleanValue("LogEnabled", schemeMedium);
        }

        /// <summary>
        /// With neither a Designer nor an InlineDesigner child, DesignerSettings.Empty is returned;
        /// otherwise a new instance is filled. Designer supplies the top-level values and
        /// InlineDesigner the nested InlineElementSettings, and either one may be absent.
        /// </summary>
        public override DesignerSettings GetDesignerSettings(XElement schemeMedium)
        {
            var designerElement = schemeMedium.Element("Designer");
            var inlineDesignerElement = schemeMedium.Element("InlineDesigner");

            if (designerElement == null && inlineDesignerElement ==null)
            {
                return DesignerSettings.Empty;
            }
            
            DesignerSettings designerSettings = new DesignerSettings();

            if (designerElement != null)
            {
                designerSettings.X = GetSingleValue("X", designerElement);
                designerSettings.Y = GetSingleValue("Y", designerElement);
                designerSettings.Color = GetSingleValue("Color", designerElement);
                // AutoTextContrast is assigned only when present. bool.Parse accepts "True" or
                // "false" in any case but throws FormatException for text such as "yes".
                var strAutoTextContrast = GetSingleValue("AutoTextContrast", designerElement);
                if (strAutoTextContrast != null)
                {
                    designerSettings.AutoTextContrast = bool.Parse(strAutoTextContrast);
                }
                designerSettings.Bending = GetSingleValue("Bending", designerElement);
                designerSettings.Group = GetSingleValue("Group", designerElement);
            }
            
            if (inlineDesignerElement != null)
            {
                // Read before the nested settings are built, then applied only if present, with
                // the same bool.Parse rules as above.
                var inlineAutoTextContrast = GetSingleValue("AutoTextContrast", inlineDesignerElement);
                designerSettings.InlineElementSettings = new DesignerSettings
                {
                    X = GetSingleValue("X", inlineDesignerElement),
                    Y = GetSingleValue("Y", inlineDesignerElement),
                    Bending = GetSingleValue("Bending", inlineDesignerElement),
                    Group = GetSingleValue("Group", inlineDesignerElement),
                    Color = GetSingleValue("Color", inlineDesignerElement)
                };

                if (inlineAutoTextContrast != null)
                {
                    designerSettings.InlineElementSettings.AutoTextContrast = bool.Parse(inlineAutoTextContrast);
                }
            }

            return designerSettings;
        }

        /// <summary>
        /// These one-line readers each fetch one named attribute through GetSingleValue and return
        /// the raw string, or null when absent; conversion is left to the caller or the model
        /// factory.
        /// </summary>
        private static string GetName(XElement element)
        {
            return GetSingleValue("Name", element);
        }
        
        private static string GetComment(XElement element)
        {
            return GetSingleValue("Comment", element);
        }

        private static string GetValue(XElement element)
        {
            return GetSingleValue("Value", element);
        }

        private static bool GetIsValueExpression(XElement element)
        {
            return GetSingleBooleanValue("IsValueExpression", element);
        }

        private static string GetRule(XElement element)
        {
            return GetSingleValue("Rule", element);
        }

        /// <summary>
        /// Reads the text of the first ActionParameter child element, not an attribute; null when
        /// there is none.
        /// </summary>
        private static string GetParameter(XElement element)
        {
            var parameterElement = element.Elements("ActionParameter").FirstOrDefault();
            return parameterElement?.Value;
        }

        private static string GetOrder(XElement element)
        {
            return GetSingleValue("Order", element);
        }

        private static bool GetIsSystem(XElement element)
        {
            return GetSingleBooleanValue("IsSystem", element);
        }

        private static string GetTypeString(XElement element)
        {
            return GetSingleValue("Type", element);
        }

        /// <summary>
        /// Parsing ignores case, and Enum.TryParse also accepts numeric strings. A null or
        /// unrecognised value raises a plain Exception naming the value and the target type.
        /// </summary>
        private static T ToEnum<T>(string value) where T : struct
        {
            T val;
            if (Enum.TryParse(value, true, out val))
            {
                return val;
            }

            throw new Exception($"Unable to parse {value} to {typeof(T)}");
        }

        private static T GetType<T>(XElement element) where T : struct
        {
            var type = GetTypeString(element);

            return ToEnum<T>(type);
        }

        private static string GetNotOverrideIfExists(XElement element)
        {
            return GetSingleValue("NotOverrideIfExists", element);
        }

        private static string GetNameRef(XElement element)
        {
            return GetSingleValue("NameRef", element);
        }

        private static string GetConditionInversionString(XElement element)
        {
            return GetSingleValue("ConditionInversion", element);
        }

        /// <summary>
        /// Missing or unparseable text gives false; "True" or "true" gives true.
        /// </summary>
        public static bool GetConditionInversion(XElement element)
        {
            var strInv = GetConditionInversionString(element);
            bool boolInv;
            if (bool.TryParse(strInv, out boolInv))
            {
                return boolInv;
            }
            return false;
        }

        /// <summary>
        /// The condition expression is the text of the first Expression child, which allows long or
        /// multi-line expressions.
        /// </summary>
        private static string GetConditionExpression(XElement element)
        {
            var expressionElement = element.Elements("Expression").FirstOrDefault();
            return expressionElement?.Value;
        }

        private static string GetDefaultValue(XElement element)
        {
            return GetSingleValue("DefaultValue", element);
        }

        private static string GetInitialValue(XElement element)
        {
            return GetSingleValue("InitialValue", element);
        }

        private static string GetResultOnPreExecutionString(XElement element)
        {
            return GetSingleValue("ResultOnPreExecution", element);
        }

        /// <summary>
        /// Three states: "true" gives true, "false" gives false, and a missing or invalid value
        /// gives null.
        /// </summary>
        private static bool? GetResultOnPreExecution(XElement element)
        {
            var str = GetResultOnPreExecutionString(element);
            bool boolRes;
            if (bool.TryParse(str, out boolRes))
            {
                return boolRes;
            }
            return null;
        }

        private static string GetFrom(XElement element)
        {
            return GetSingleValue("From", element);
        }

        private static string GetTo(XElement element)
        {
            return GetSingleValue("To", element);
        }

        private static string GetIsFinal(XElement element)
        {
            return GetSingleValue("IsFinal", element);
        }

        private static string GetIsForSetState(XElement element)
        {
            return GetSingleValue("IsForSetState", element);
        }

        private static string GetIsAutoSchemeUpdate(XElement element)
        {
            return GetSingleValue("IsAutoSchemeUpdate", element);
        }

        private static string GetDisablePersist(XElement element)
        {
            return GetSingleValue("DisablePersist", element);
        }

        private static string GetDisablePersistState(XElement element)
        {
            return GetSingleValue("DisablePersistState", element);
        }

        private static string GetDisablePersistTransitionHistory(XElement element)
        {
            return GetSingleValue("DisablePersistTransitionHistory", element);
        }

        private static string GetDisablePersistParameters(XElement element)
        {
            return GetSingleValue("DisablePersistParameters", element);
        }

        private static string GetIsGlobal(XElement element)
        {
            return GetSingleValue("IsGlobal", element);
        }

        private static string GetIsAsync(XElement element)
        {
            return GetSingleValue("IsAsync", element);
        }

        /// <summary>
        /// Only the first Usings child is read; further ones are ignored.
        /// </summary>
        private static string GetUsings(XElement element)
        {
            var commentElement = element.Elements("Usings").FirstOrDefault();

            if (commentElement != null)
            {
                return commentElement.Value;
            }
            return null;
        }
        
        private static string GetExcludedUsings(XElement element)
        {
            var commentElement = element.Elements("ExcludedUsings").FirstOrDefault();
            return commentElement?.Value;
        }

        /// <summary>
        /// Attribute names here are lowercase. A missing name or title becomes an empty string. The
        /// type attribute is required: without it a NullReferenceException is thrown, and an
        /// unknown value makes Enum.Parse throw ArgumentException. A present isRequired must be a
        /// valid boolean, since bool.Parse throws otherwise. Each DropdownValue child needs both
        /// name and value attributes.
        /// </summary>
        private List<CodeActionParameterDefinition> GetCodeActionParameters(XElement element)
        {
            var parametersElement = element.Element("Parameters");

            if (parametersElement == null)
            {
                return new List<CodeActionParameterDefinition>();
            }

            return parametersElement.Elements()
                .Select(x => new CodeActionParameterDefinition
                {
                    Name = x.Attribute("name")?.Value ?? string.Empty,
                    Title = x.Attribute("title")?.Value ?? string.Empty,
                    Type = (ParameterType)Enum.Parse(typeof(ParameterType), x.Attribute("type").Value, true),
                    IsRequired = x.Attribute("isRequired") != null ? bool.Parse(x.Attribute("isRequired").Value) : false,
                    DefaultValue = x.Element("DefaultValue")?.Value,
                    DropdownValues = x.Elements("DropdownValue").Select(v => new DropdownValue
                    {
                        Name = v.Attribute("name").Value,
                        Value = v.Attribute("value").Value,
                    }).ToList(),
                })
                .ToList();
        }

        /// <summary>
        /// Returns the text of the first ActionCode child, or null; ParseCodeActions drops
        /// definitions whose code ends up empty.
        /// </summary>
        private static string GetActionCode(XElement element)
        {
            var actionCodeElement = element.Elements("ActionCode").FirstOrDefault();

            if (actionCodeElement != null)
            {
                return actionCodeElement.Value;
            }

            return null;
        }

        private static string GetIsInitial(XElement element)
        {
            return GetSingleValue("IsInitial", element);
        }

        /// <summary>
        /// Unlike ToEnum, this lookup is case-sensitive and never throws. A missing, blank or
        /// unmatched value, including one that differs from a member name only in case, yields
        /// default(T).
        /// </summary>
        private static T GetEnum<T>(string attributeName,XElement element) where T : struct
        {
            var str = GetSingleValue(attributeName, element);

            if (string.IsNullOrWhiteSpace(str))
                return default(T);

            T result;
            if (Enum.TryParse(str, out result))
            {
                return result;
            }
            else
            {
                return default(T);
            }
        }

        private static string GetState(XElement element)
        {
            return GetSingleValue("State", element);
        }

        private static string GetObjectName(XElement element)
        {
            return GetSingleValue("ObjectName", element);
        }

        private static string GetCulture(XElement element)
        {
            return GetSingleValue("Culture", element);
        }

        private static string GetIsDefault(XElement element)
        {
            return GetSingleValue("IsDefault", element);
        }

        /// <summary>
        /// bool.TryParse sets the result to false on failure, so a missing or invalid IsRequired
        /// means not required.
        /// </summary>
        private static bool GetIsRequired(XElement element)
        {
            var val = GetSingleValue("IsRequired", element);

            bool result;
            bool.TryParse(val, out result);

            return result;
        }

        /// <summary>
        /// Each child of Annotations becomes one Annotation; its Name attribute is required, with a
        /// NullReferenceException otherwise. The element text is stored as JsonValue without being
        /// validated.
        /// </summary>
        private static List<Annotation> GetAnnotations(XElement element)
        {
            var annotElement = element.Element("Annotations");

            if (annotElement == null)
            {
                return new List<Annotation>();
            }

            return annotElement.Elements().Select(a => new Annotation(){Name = a.Attribute("Name").Value, JsonValue = a.Value}).ToList();
        }

        /// <summary>
        /// Gives null rather than false when the attribute is missing or not a boolean.
        /// </summary>
        private static bool? TryGetBoolValue(string attName, XElement el)
        {
            bool res;
            return bool.TryParse(GetSingleValue(attName, el), out res) ? res : (bool?) null;
        }

        /// <summary>
        /// XML forbids duplicate attributes on one element, so this yields the attribute's value or
        /// null. Null means the attribute is absent; an empty string means present but empty.
        /// </summary>
        private static string GetSingleValue(string attName, XElement el)
        {
            var val = el.Attributes(attName).SingleOrDefault();

            return val?.Value;
        }

        /// <summary>
        /// Reads the text of the first child element with this name, including any CDATA content;
        /// null when there is no such child.
        /// </summary>
        private static string GetSingleCDataValue(string name, XElement el)
        {
            var val = el.Elements(name).FirstOrDefault();
            return val?.Value;
        }

        /// <summary>
        /// A missing attribute and unparseable text both give false. bool.TryParse ignores case and
        /// surrounding whitespace, so " TRUE " gives true.
        /// </summary>
        private static bool GetSingleBooleanValue(string attName, XElement el)
        {
            var val = el.Attributes(attName).SingleOrDefault();

            bool b = false;
            if (val != null && val.Value != null)
            {
                bool.TryParse(val.Value, out b);
            }

            return b;
        }

        /// <summary>
        /// "42" gives 42, while "4.2", an empty string or an overflowing value such as
        /// "99999999999" all give 0.
        /// </summary>
        private static int GetSingleIntegerValue(string attName, XElement el)
        {
            var val = el.Attributes(attName).SingleOrDefault();

            int i = 0;
            if (val != null && val.Value != null)
            {
                int.TryParse(val.Value, out i);
            }

            return i;
        }

        /// <summary>
        /// XElement.Parse throws XmlException on malformed text; the parsing mode is passed through
        /// unchanged.
        /// </summary>
        public override ProcessDefinition Parse(Runtime.WorkflowRuntime workflowRuntime, string scheme, SchemeParsingType schemeParsingType = SchemeParsingType.Strict)
        {
                return Parse(workflowRuntime, XElement.Parse(scheme), schemeParsingType);
        }

        /// <summary>
        /// Serialisation is delegated entirely to ProcessDefinition.SerializeToXElement.
        /// </summary>
        public override XElement SerializeToSchemeMedium(ProcessDefinition processDefinition)
        {
            return processDefinition.SerializeToXElement();
        }

        /// <summary>
        /// Tags come from a Tags attribute on the element passed in; without it the result is an
        /// empty list, otherwise the raw string is handed to TagHelper.FromTagString.
        /// </summary>
        public override List<string> GetSchemeTags(XElement schemeMedium)
        {
            var tagsAttribute = schemeMedium.Attributes("Tags").SingleOrDefault();

            if (tagsAttribute?.Value == null)
            {
                return new List<string>();
            }

            var tagString = tagsAttribute.Value;

            return TagHelper.FromTagString(tagString);
        }

        /// <summary>
        /// Returns the text of the first CodeActionsCommonUsings child, or null when the scheme has
        /// none.
        /// </summary>
        public override string GetCommonUsings(XElement element)
        {
            var commonUsingElement = element.Elements("CodeActionsCommonUsings").FirstOrDefault();
            return commonUsingElement?.Value;
        }
    }
    
    #pragma warning restore CA1031 // Do not catch general exception types
}
