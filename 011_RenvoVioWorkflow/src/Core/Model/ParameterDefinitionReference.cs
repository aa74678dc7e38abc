using System;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Input parameter of a command. Name is the name the command uses; Parameter is the scheme
    /// parameter the value is written to.
    /// </summary>
    public class ParameterDefinitionReference
    {
        public string Name { get; set; }

        public ParameterDefinition Parameter { get; set; }

        public bool IsRequired { get; set; }

        /// <summary>
        /// Serialized value used when the command is executed without this parameter
        /// </summary>
        public string DefaultValue { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// The copy refers to the same ParameterDefinition as the original.
        /// </summary>
        public ParameterDefinitionReference Clone()
        {
            var reference = MemberwiseClone() as ParameterDefinitionReference;
            if (reference == null)
            {
                throw new Exception("Error cloning ParameterDefinitionReference object");
            }

            return reference;
        }
    }
}
