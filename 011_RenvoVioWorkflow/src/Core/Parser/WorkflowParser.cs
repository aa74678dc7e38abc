using System;
using System.Collections.Generic;
using System.Globalization;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.License;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Parser
{
    /// <summary>
    /// Base of the scheme parsers: a parser reads each part of the scheme from its medium, and
    /// this class assembles the parts into a ProcessDefinition.
    /// </summary>
    /// <typeparam name="TSchemeMedium">Type of schema</typeparam>
    public abstract class WorkflowParser<TSchemeMedium> : IWorkflowParser<TSchemeMedium>
        where TSchemeMedium : class
    {
        public abstract List<TimerDefinition> ParseTimers(TSchemeMedium schemeMedium);

        public abstract List<ActorDefinition> ParseActors(TSchemeMedium schemeMedium);

        public abstract List<Translation> ParseLocalization(TSchemeMedium schemeMedium);

        /// <summary>
        /// Returns the parameters of the scheme followed by the system parameters.
        /// </summary>
        public abstract List<ParameterDefinition> ParseParameters(TSchemeMedium schemeMedium, SchemeParsingType schemeParsingType = SchemeParsingType.Strict);

        /// <summary>
        /// Resolves the input parameters of the commands against the parsed parameters.
        /// </summary>
        public abstract List<CommandDefinition> ParseCommands(TSchemeMedium schemeMedium, List<ParameterDefinition> parameterDefinitions);

        public abstract List<CommentDefinition> ParseComments(TSchemeMedium schemeMedium);

        public abstract string GetCalendarName(TSchemeMedium schemeMedium);

        public abstract List<ActivityDefinition> ParseActivities(TSchemeMedium schemeMedium);

        /// <summary>
        /// Reads the execution timeout of an activity from the medium of the activity.
        /// </summary>
        public abstract ActivityTimeout GetExecutionTimeout(TSchemeMedium schemeMedium);

        /// <summary>
        /// Reads the idle timeout of an activity from the medium of the activity.
        /// </summary>
        public abstract ActivityTimeout GetIdleTimeout(TSchemeMedium schemeMedium);

        /// <summary>
        /// Reads the exceptions handlers of an activity from the medium of the activity.
        /// </summary>
        public abstract List<ActivityExceptionsHandler> GetExceptionsHandlers(TSchemeMedium schemeMedium);

        public abstract List<CodeActionDefinition> ParseCodeActions(TSchemeMedium schemeMedium);

        /// <summary>
        /// Binds the transitions to the parsed actors, commands, activities and timers.
        /// </summary>
        public abstract List<TransitionDefinition> ParseTransitions(TSchemeMedium schemeMedium, List<ActorDefinition> actorDefinitions,
            List<CommandDefinition> commandDefinitions, List<ActivityDefinition> activityDefinitions, List<TimerDefinition> timerDefinitions);

        public abstract string GetSchemeCode(TSchemeMedium schemeMedium);

        public abstract bool GetCanBeInlined(TSchemeMedium schemeMedium);

        public abstract bool GetLogEnabled(TSchemeMedium schemeMedium);

        public abstract DesignerSettings GetDesignerSettings(TSchemeMedium schemeMedium);

        public abstract List<string> GetSchemeTags(TSchemeMedium schemeMedium);

        public abstract string GetCommonUsings(TSchemeMedium schemeMedium);

        /// <summary>
        /// Converts the scheme text to the medium and parses it.
        /// </summary>
        public abstract ProcessDefinition Parse(WorkflowRuntime workflowRuntime, string scheme, SchemeParsingType schemeParsingType = SchemeParsingType.Strict);

        public abstract TSchemeMedium SerializeToSchemeMedium(ProcessDefinition processDefinition);

        /// <summary>
        /// The parts are read under the runtime's SchemeParsingCulture (the current culture is
        /// kept when there is no runtime). A scheme with more activities, transitions or commands
        /// than the licence in force allows is refused with LicenseException.
        /// </summary>
        public ProcessDefinition Parse(WorkflowRuntime workflowRuntime, TSchemeMedium schemeMedium, SchemeParsingType schemeParsingType = SchemeParsingType.Strict)
        {
            if (schemeMedium == null)
            {
                throw new ArgumentNullException(nameof(schemeMedium));
            }

            var previousCulture = CultureInfo.CurrentCulture;
            var parsingCulture = workflowRuntime?.Settings.SchemeParsingCulture;

            try
            {
                if (parsingCulture != null)
                {
                    CultureInfo.CurrentCulture = parsingCulture;
                }

                var actors = ParseActors(schemeMedium);
                var parameters = ParseParameters(schemeMedium, schemeParsingType);
                // Commands and transitions refer to parameters, actors, activities and timers, so
                // those are read first.
                var commands = ParseCommands(schemeMedium, parameters);
                var timers = ParseTimers(schemeMedium);
                var activities = ParseActivities(schemeMedium);
                var transitions = ParseTransitions(schemeMedium, actors, commands, activities, timers);
                var localization = ParseLocalization(schemeMedium);
                var codeActions = ParseCodeActions(schemeMedium);
                var comments = ParseComments(schemeMedium);

                var processDefinition = ProcessDefinition.Create(
                    GetSchemeCode(schemeMedium),
                    GetCanBeInlined(schemeMedium),
                    actors,
                    parameters,
                    commands,
                    timers,
                    activities,
                    transitions,
                    localization,
                    codeActions,
                    GetDesignerSettings(schemeMedium),
                    GetSchemeTags(schemeMedium),
                    GetLogEnabled(schemeMedium),
                    GetCommonUsings(schemeMedium),
                    comments,
                    GetCalendarName(schemeMedium));

                Licensing.CheckSchemeRestrictions(processDefinition);

                return processDefinition;
            }
            finally
            {
                if (parsingCulture != null)
                {
                    CultureInfo.CurrentCulture = previousCulture;
                }
            }
        }

        /// <summary>
        /// Writes the medium of the definition as text.
        /// </summary>
        public virtual string SerializeToString(ProcessDefinition processDefinition)
        {
            return SerializeToSchemeMedium(processDefinition)?.ToString();
        }
    }
}
