/*
 * Extends one process's displayed state with the states of its subprocesses, keyed by subprocess
 * name, and a list of their current activity names. It serializes the whole tree through
 * ParametersSerializer.
 */
using System.Collections.Immutable;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Designer
{
    public class ProcessTreeDisplayedState : ProcessDisplayedState
    {
        private ImmutableList<string> _subprocessCurrentActivities = ImmutableList<string>.Empty;
        private ImmutableDictionary<string, ProcessDisplayedState> _subprocessInfo  = ImmutableDictionary<string, ProcessDisplayedState>.Empty;

        public ImmutableDictionary<string, ProcessDisplayedState> SubprocessInfo => _subprocessInfo;
        public ImmutableList<string> SubprocessCurrentActivities => _subprocessCurrentActivities;

        /// <summary>
        /// Each call replaces both fields with new immutable collections. Adding a subprocess name
        /// that is already present with a different state makes ImmutableDictionary.Add throw
        /// ArgumentException.
        /// </summary>
        public void AddSubprocess(Model.ProcessInstance subprocessInstance, ProcessDisplayedState subprocessState)
        {
            _subprocessCurrentActivities = SubprocessCurrentActivities.Add(subprocessInstance.CurrentActivityName);
            _subprocessInfo = SubprocessInfo.Add(subprocessInstance.SubprocessName, subprocessState);
        }
        public string GetSerializedValue()
        {
            return ParametersSerializer.Serialize(this);
        }
    }
}
