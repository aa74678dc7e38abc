using System;
using System.Collections.Generic;
using Newtonsoft.Json.Converters;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// C# code stored in a scheme (or globally) and compiled into an action, a condition or a
    /// rule. Its Name is the name by which activities, conditions and actors call it.
    /// </summary>
    public sealed class CodeActionDefinition : BaseDefinition
    {
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<CodeActionType>))]
        public CodeActionType Type { get; set; }

        /// <summary>
        /// Body of the compiled method
        /// </summary>
        public string ActionCode { get; set; }

        /// <summary>
        /// Defined once for all schemes instead of in one scheme
        /// </summary>
        public bool IsGlobal { get; set; }

        /// <summary>
        /// Compiled as an async method that takes a cancellation token
        /// </summary>
        public bool IsAsync { get; set; }

        /// <summary>
        /// Using directives added for this code action, separated by ';'
        /// </summary>
        public string Usings { get; set; }

        /// <summary>
        /// Default using directives left out for this code action, separated by ';'
        /// </summary>
        public string ExcludedUsings { get; set; }

        /// <summary>
        /// Parameter form the designer shows for the code action
        /// </summary>
        public List<CodeActionParameterDefinition> ParameterDefinitions { get; set; }

        public bool WasInlined { get; set; }

        public string OriginalName { get; set; }

        public string OriginalSchemeCode { get; set; }

        /// <summary>
        /// The flags and the type come as text, as they are stored in a scheme. A type that does
        /// not parse (ignoring case) gives Action, a flag that does not parse gives false, and a
        /// null parameter list becomes an empty one.
        /// </summary>
        public static CodeActionDefinition Create(string name, string usings, string excludedUsings, string actionCode, string isGlobal, string type, string isAsync,
            List<CodeActionParameterDefinition> parameterDefinitions)
        {
            Enum.TryParse(type, true, out CodeActionType codeActionType);
            bool.TryParse(isGlobal, out var global);
            bool.TryParse(isAsync, out var async);

            return new CodeActionDefinition
            {
                Name = name,
                Usings = usings,
                ExcludedUsings = excludedUsings,
                ActionCode = actionCode,
                IsGlobal = global,
                Type = codeActionType,
                IsAsync = async,
                ParameterDefinitions = parameterDefinitions ?? new List<CodeActionParameterDefinition>()
            };
        }

        /// <summary>
        /// The copy gets its own parameter list, so adding or removing parameters in it leaves this
        /// definition as it is.
        /// </summary>
        public CodeActionDefinition Clone()
        {
            var definition = base.Clone() as CodeActionDefinition;
            if (definition == null)
            {
                throw new Exception("Error cloning CodeActionDefinition object");
            }

            if (ParameterDefinitions != null)
            {
                definition.ParameterDefinitions = new List<CodeActionParameterDefinition>(ParameterDefinitions);
            }

            return definition;
        }
    }
}
