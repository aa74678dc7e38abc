/*
 * Describes a process parameter by type, purpose, initial value and merge flag. After Freeze, the
 * setters for these four silently ignore writes. The string-based Create parses the purpose
 * case-insensitively and resolves the type name with ParsedType first, then Type.GetType. The
 * Create overload that takes a definition and a value pairs them in a
 * ParameterDefinitionWithValue. It clones non-System definitions and converts a value of
 * mismatched type. CreateFromPersistence builds the same pair but flags it as already stored and
 * clean.
 */
using System;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Async;
using System.Collections.Generic;
using System.Reflection;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model
{
    public class ParameterDefinition : BaseDefinition
    {
        private bool _frozen = false;
        private Type _type;
        private ParameterPurpose _purpose;
		private bool _mergeIntoParentProcessIsProhibited = false;
		private string _initialValue;

		/// <summary>
		/// Every setter below routes through this, so once Freeze has run an assignment is dropped
		/// without an error and the previous value stays.
		/// </summary>
		private void SetIfUnfrozen<T>(ref T currentValue, T value) {
			if (!_frozen) {
				currentValue = value;
			}
		}

		[JsonConverter(typeof(NewtonsoftStringTypeConverter))]
		[System.Text.Json.Serialization.JsonConverter(typeof(SystemTextStringTypeConverter))]
		public virtual Type Type {
			get => _type;
			set => SetIfUnfrozen(ref _type, value);
		}

		[JsonConverter(typeof(StringEnumConverter))]
		[System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<ParameterPurpose>))]
		public virtual ParameterPurpose Purpose {
			get => _purpose;
			set => SetIfUnfrozen(ref _purpose, value);
		}

		[JsonIgnore] [System.Text.Json.Serialization.JsonIgnore]
		internal virtual bool MergeIntoParentProcessIsProhibited { 
			get => _mergeIntoParentProcessIsProhibited;
			set => SetIfUnfrozen(ref _mergeIntoParentProcessIsProhibited, value);
		}

		public virtual string InitialValue {
			get => _initialValue;
			set => SetIfUnfrozen(ref _initialValue, value);
		}

		internal static ParameterDefinition Create(string name, string type, string purpose, string initialValue, bool ignoreTypeExistenceCheck = false)
		{
			Type parsedType = null;
            ParameterPurpose parsedPurpose;
            // The TryParse result is ignored, so a null or unrecognised purpose leaves
            // parsedPurpose at the enum's zero value.
            Enum.TryParse(purpose, true, out parsedPurpose);

			// ParameterDefinition is tried first; if it throws, the same string is retried with
			// Type.GetType, and only when that also throws are both exceptions reported together.
			try {
				parsedType = ParsedType.Parse(type).ConvertToType();
			} catch (Exception stringTypeParsingEx) {
				try {
					parsedType = Type.GetType(type);
				} catch (Exception assemblyTypeParsingEx) {
					throw new WrongParameterTypeException(
						name,
						type,
						new List<Exception>() { stringTypeParsingEx, assemblyTypeParsingEx }
					);
				}
				
			}

			// Type.GetType returns null for an unknown name instead of throwing, so that case
			// lands here; ignoreTypeExistenceCheck allows a definition with a null Type.
			if (parsedType == null && !ignoreTypeExistenceCheck) {
				throw new WrongParameterTypeException(name, type, new List<Exception>());
			}

			return new ParameterDefinition {
				Name = name,
				Type = parsedType,
				Purpose = parsedPurpose,
				InitialValue = initialValue
			};
		}

		/// <summary>
		/// One-way: nothing resets _frozen, so every property must be set before this call.
		/// </summary>
		internal void Freeze() {
			_frozen = true;
		}

		public static ParameterDefinition Create(string name, Type type, ParameterPurpose purpose, string initialValue = null)
		{
			return new ParameterDefinition
			{
				Name = name,
				Type = type,
				Purpose = purpose,
                InitialValue = initialValue
			};
		}

		/// <summary>
		/// Shorthand for the string-based Create with purpose Temporary, passed as its
		/// general-format name so the case-insensitive parse returns the same member.
		/// </summary>
		internal static ParameterDefinition Create(string name, string type, string initialValue, bool ignoreTypeExistenceCheck = false)
		{
			return Create(name, type, ParameterPurpose.Temporary.ToString("G"), initialValue, ignoreTypeExistenceCheck);
		}

        public static ParameterDefinitionWithValue Create(ParameterDefinition parameterDefinition, object value)
        {
            // System definitions are used as they are; any other purpose is cloned first, so the
            // wrapper below works on its own copy.
            ParameterDefinition parameter = parameterDefinition.Purpose == ParameterPurpose.System
                ? parameterDefinition
                : parameterDefinition.Clone();

            // Conversion is attempted only for a non-null value whose runtime type neither equals
            // nor is assignable to the declared Type. Parameters of UnknownParameterType keep the
            // value as given. Example: an int 5 for a long parameter becomes 5L through
            // Convert.ChangeType.
            if (value != null &&
                parameter.Type != typeof(UnknownParameterType) &&
                value.GetType() != parameter.Type &&
                !parameter.Type.GetTypeInfo().IsInstanceOfType(value))
            {
                try
                {
                    object newValue = Convert.ChangeType(value, parameter.Type);
                    return new ParameterDefinitionWithValue
                    {
                        ParameterDefinition = parameter,
                        Value = newValue
                    };
                }
                catch (Exception)
                {
                    // Any conversion failure is rethrown as InvalidParameterValueException naming
                    // the parameter and both types. An example is the string "abc" for an int
                    // parameter.
                    throw new InvalidParameterValueException(
                        "Parameter {0} has a wrong type. The expected type is {1}. The actual type is {2}",
                        parameter.Name, parameter.Type.FullName, value.GetType().FullName);
                }
            }

            return new ParameterDefinitionWithValue
            {
                ParameterDefinition = parameter,
                Value = value
            };
        }

        public static ParameterDefinitionWithValue CreateFromPersistence(ParameterDefinition parameterDefinition, object value)
        {
            // This reuses the conversion rules of Create. It then clears the dirty flag that the
            // Value setter raised in the object initializer, so a freshly loaded value does not
            // count as changed.
            var parameter = Create(parameterDefinition, value);
            parameter.MarkAsExistsInDatabase();
            parameter.MarkAsClean();
            return parameter;
        }

        /// <summary>
        /// The base copy is cast with as, so the result is null if the base clone is not a
        /// ParameterDefinition.
        /// </summary>
        public ParameterDefinition Clone()
        {
            return base.Clone() as ParameterDefinition;
        }
    }
}
