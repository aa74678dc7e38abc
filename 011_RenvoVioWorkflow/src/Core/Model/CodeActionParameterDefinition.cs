using System.Collections.Generic;
using Newtonsoft.Json.Converters;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// One parameter of an action, condition or rule as the designer shows it in the parameter
    /// form. The values the user enters reach the action as its action parameter.
    /// </summary>
    public class CodeActionParameterDefinition
    {
        /// <summary>
        /// Key of the parameter in the action parameter
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Caption shown in the designer
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Editor the designer uses for the parameter
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<ParameterType>))]
        public ParameterType Type { get; set; }

        public bool IsRequired { get; set; }

        /// <summary>
        /// Value put in the form when the parameter has none
        /// </summary>
        public string DefaultValue { get; set; }

        /// <summary>
        /// Hint shown next to the parameter
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Choices of a dropdown parameter. Starts empty, so a dropdown without choices can still
        /// be listed and serialized.
        /// </summary>
        public List<DropdownValue> DropdownValues { get; set; } = new List<DropdownValue>();
    }
}
