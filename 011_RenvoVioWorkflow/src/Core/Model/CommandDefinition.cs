using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Command of a scheme. Commands trigger transitions and may carry input parameters.
    /// </summary>
    public class CommandDefinition
    {
        public string Name { get; set; }

        /// <summary>
        /// Input parameters of the command. An empty list means the command accepts any
        /// parameters.
        /// </summary>
        public List<ParameterDefinitionReference> InputParameters { get; set; } = new List<ParameterDefinitionReference>();

        public string Comment { get; set; }

        public static CommandDefinition Create(string name)
        {
            return new CommandDefinition { Name = name };
        }

        /// <summary>
        /// The copy gets its own list of input parameters. Without parameterDefinitions each still
        /// refers to the same ParameterDefinition as in the original; with them each is bound to
        /// the parameter of the same name (ordinal), e.g. of a cloned process, and keeps its
        /// current one when the list has no such parameter.
        /// </summary>
        public CommandDefinition Clone(List<ParameterDefinition> parameterDefinitions = null)
        {
            var command = MemberwiseClone() as CommandDefinition;
            if (command == null)
            {
                throw new Exception("Error cloning CommandDefinition object");
            }

            command.InputParameters = new List<ParameterDefinitionReference>();
            if (InputParameters == null)
            {
                return command;
            }

            foreach (var inputParameter in InputParameters)
            {
                var reference = inputParameter.Clone();
                if (parameterDefinitions != null && reference.Parameter != null)
                {
                    reference.Parameter = parameterDefinitions.FirstOrDefault(p => p.Name.Equals(reference.Parameter.Name, StringComparison.Ordinal)) ?? reference.Parameter;
                }

                command.InputParameters.Add(reference);
            }

            return command;
        }
    }
}
