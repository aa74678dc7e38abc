using System;
using System.Collections.Generic;
using System.Linq;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// A command that can be executed for a process from its current activity, together with the
    /// values of its parameters and the identities allowed to execute it.
    /// </summary>
    public class WorkflowCommand
    {
        private readonly List<string> _identities = new List<string>();

        public Guid ProcessId { get; set; }

        public string CommandName { get; set; }

        public string LocalizedName { get; set; }

        public List<CommandParameter> Parameters { get; set; } = new List<CommandParameter>();

        /// <summary>
        /// Name of the activity the command can be executed from.
        /// </summary>
        public string ValidForActivityName { get; set; }

        /// <summary>
        /// State of the activity the command can be executed from.
        /// </summary>
        public string ValidForStateName { get; set; }

        /// <summary>
        /// True when the command belongs to a subprocess of the process it was requested for.
        /// </summary>
        public bool IsForSubprocess { get; set; }

        public TransitionClassifier Classifier { get; set; }

        /// <summary>
        /// Identities allowed to execute the command, in the order they were added, without
        /// duplicates.
        /// </summary>
        public IEnumerable<string> Identities => _identities;

        /// <summary>
        /// Adds an identity once; an empty identity or one already in the list is ignored.
        /// </summary>
        public void AddIdentity(string identityId)
        {
            if (string.IsNullOrEmpty(identityId) || _identities.Contains(identityId, StringComparer.Ordinal))
                return;

            _identities.Add(identityId);
        }

        /// <summary>
        /// Sets the value of a parameter of the command. A parameter the command already has keeps
        /// its definition and only gets the value. Any other name is added as a new parameter,
        /// persistent unless runtimeParameter is true, in which case the value reaches the process
        /// only through the execution of the command.
        /// </summary>
        public void SetParameter(string name, object value, bool runtimeParameter)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Can't be null or empty", nameof(name));

            Parameters ??= new List<CommandParameter>();

            var parameter = Parameters.FirstOrDefault(p => string.Equals(p.ParameterName, name, StringComparison.Ordinal));
            if (parameter != null)
            {
                parameter.Value = value;
                return;
            }

            Parameters.Add(new CommandParameter
            {
                ParameterName = name,
                LocalizedName = name,
                TypeName = value == null ? null : ParsedType.GetFriendlyName(value.GetType()),
                IsPersistent = !runtimeParameter,
                Value = value
            });
        }
    }
}
