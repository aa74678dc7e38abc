/*
 * Represents a command parameter at the API boundary and converts it to and from the core
 * runtime's command parameter. After construction, NormalizeValue can rewrite Value and
 * DefaultValue against a process definition, and ToCoreModel then passes the result to the runtime
 * with Purpose mapped to a persistence flag.
 */
using System.Linq;
using System.Text.Json.Serialization;
using JsonNET = Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using CoreModel = RenvoVio.Workflow.Core.Model;
using CoreRuntime = RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Api.Models
{
    internal record CommandParameter
    {
        /// <summary>
        /// Backing fields let NormalizeValue replace the values after the init-only setters have
        /// run.
        /// </summary>
        private object _value;
        private object _defaultValue;

        /// <summary>
        /// Serializers use this constructor and fill the remaining properties through their init
        /// setters.
        /// </summary>
        [JsonConstructor, JsonNET.JsonConstructor]
        public CommandParameter(string name, string typeName)
        {
            Name = name;
            TypeName = typeName;
        }

        public CommandParameter(CoreRuntime.CommandParameter parameter)
        {
            Name = parameter.ParameterName;
            LocalizedName = parameter.LocalizedName;
            IsRequired = parameter.IsRequired;
            Value = parameter.Value;
            DefaultValue = parameter.DefaultValue;
            TypeName = parameter.TypeName;
            // The cast keeps the numeric value, so Persistence and Temporary must share underlying
            // values in both enums.
            Purpose = (ParameterPurposeWithoutSystem)(parameter.IsPersistent ? ParameterPurpose.Persistence : ParameterPurpose.Temporary);
        }

        public string Name { get; init; }

        public string LocalizedName { get; init; }

        public bool IsRequired { get; init; }

        public object Value
        {
            get => _value;
            init => _value = value;
        }

        public object DefaultValue
        {
            get => _defaultValue;
            init => _defaultValue = value;
        }

        public string TypeName { get; init; }

        [JsonConverter(typeof(JsonStringEnumConverter))]
        [JsonNET.JsonConverter(typeof(StringEnumConverter))]
        public ParameterPurposeWithoutSystem Purpose { get; init; }

        /// <summary>
        /// Does nothing when both values are null. Otherwise a process parameter with the same name
        /// takes precedence for normalization, and the values are normalized from this command
        /// parameter itself only when no such parameter exists.
        /// </summary>
        public void NormalizeValue(CoreModel.ProcessDefinition processDefinition)
        {
            if (Value is null && DefaultValue is null)
                return;

            // The name match is exact and case-sensitive, and when names are duplicated the first
            // matching parameter wins.
            var processParameter = processDefinition.Parameters.FirstOrDefault(parameter => parameter.Name == Name);

            if (processParameter is null)
            {
                _value = Converter.NormalizeCommandParameterValue(this, Value);
                _defaultValue = Converter.NormalizeCommandParameterValue(this, DefaultValue);

                return;
            }

            _value = Converter.NormalizeProcessParameterValue(processParameter, Value);
            _defaultValue = Converter.NormalizeProcessParameterValue(processParameter, DefaultValue);
        }

        /// <summary>
        /// Any Purpose other than Persistence becomes a non-persistent core parameter.
        /// </summary>
        public CoreRuntime.CommandParameter ToCoreModel()
        {
            return new CoreRuntime.CommandParameter
            {
                ParameterName = Name,
                LocalizedName = LocalizedName,
                IsRequired = IsRequired,
                Value = Value,
                DefaultValue = DefaultValue,
                TypeName = TypeName,
                IsPersistent = Purpose == ParameterPurposeWithoutSystem.Persistence
            };
        }
    }
}
