using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// The system parameters every scheme has and the built-in SetState command. The definitions
    /// are frozen and shared by all schemes and instances, so their type and purpose cannot be
    /// changed through a parameter value.
    /// </summary>
    public static class DefaultDefinitions
    {
        public static readonly ParameterDefinition ParameterCurrentActivity = CreateSystemParameter("CurrentActivity", typeof(string));

        public static readonly ParameterDefinition ParameterCurrentState = CreateSystemParameter("CurrentState", typeof(string));

        /// <summary>
        /// The only system parameter a finished subprocess passes to its parent (where the parent
        /// has no value), so the parent sees the command that completed the subprocess.
        /// </summary>
        public static readonly ParameterDefinition ParameterCurrentCommand = CreateSystemParameter("CurrentCommand", typeof(string), mergeIntoParentProcess: true);

        /// <summary>
        /// The identities allowed to execute the commands found during pre-execution.
        /// </summary>
        public static readonly ParameterDefinition ParameterIdentityIds = CreateSystemParameter("IdentityIds", typeof(List<string>));

        /// <summary>
        /// The identities allowed to execute the commands of the current activity.
        /// </summary>
        public static readonly ParameterDefinition ParameterIdentityIdsForCurrentActivity = CreateSystemParameter("IdentityIdsForCurrentActivity", typeof(List<string>));

        public static readonly ParameterDefinition ParameterPreviousActivity = CreateSystemParameter("PreviousActivity", typeof(string));

        public static readonly ParameterDefinition ParameterPreviousState = CreateSystemParameter("PreviousState", typeof(string));

        public static readonly ParameterDefinition ParameterPreviousActivityForDirect = CreateSystemParameter("PreviousActivityForDirect", typeof(string));

        public static readonly ParameterDefinition ParameterPreviousActivityForReverse = CreateSystemParameter("PreviousActivityForReverse", typeof(string));

        public static readonly ParameterDefinition ParameterPreviousStateForDirect = CreateSystemParameter("PreviousStateForDirect", typeof(string));

        public static readonly ParameterDefinition ParameterPreviousStateForReverse = CreateSystemParameter("PreviousStateForReverse", typeof(string));

        /// <summary>
        /// A snapshot of the instance taken before the activity changed, for the activity changed
        /// event.
        /// </summary>
        public static readonly ParameterDefinition ParameterPreviousProcessInstance = CreateSystemParameter("PreviousProcessInstance", typeof(ProcessInstance));

        /// <summary>
        /// Whether the activity changed event was already raised for the current change.
        /// </summary>
        public static readonly ParameterDefinition ParameterProcessActivityChangedSent = CreateSystemParameter("ProcessActivityChangedSent", typeof(bool));

        /// <summary>
        /// The command recorded when the state of a process is set directly.
        /// </summary>
        public static readonly CommandDefinition CommandSetState = CommandDefinition.Create("SetState");

        /// <summary>
        /// Every system parameter; parsers append them to the parameters of each scheme.
        /// </summary>
        public static readonly IReadOnlyList<ParameterDefinition> DefaultParameters = new List<ParameterDefinition>
        {
            ParameterCurrentActivity,
            ParameterCurrentState,
            ParameterCurrentCommand,
            ParameterIdentityIds,
            ParameterIdentityIdsForCurrentActivity,
            ParameterPreviousActivity,
            ParameterPreviousState,
            ParameterPreviousActivityForDirect,
            ParameterPreviousActivityForReverse,
            ParameterPreviousStateForDirect,
            ParameterPreviousStateForReverse,
            ParameterPreviousProcessInstance,
            ParameterProcessActivityChangedSent
        }.AsReadOnly();

        /// <summary>
        /// True when the name is the name of a system parameter; names are compared ordinally.
        /// </summary>
        public static bool IsSystemParameter(string name)
        {
            return name != null && DefaultParameters.Any(p => p.Name.Equals(name, StringComparison.Ordinal));
        }

        private static ParameterDefinition CreateSystemParameter(string name, Type type, bool mergeIntoParentProcess = false)
        {
            var parameter = ParameterDefinition.Create(name, type, ParameterPurpose.System);
            parameter.MergeIntoParentProcessIsProhibited = !mergeIntoParentProcess;
            parameter.Freeze();
            return parameter;
        }
    }
}
