/*
 * Fluent builder that validates and sets the properties of the parameter definition returned by
 * GetCurrent. System purpose is always rejected, Temporary purpose drops any initial value, and an
 * initial value is accepted only for Persistence parameters and only if it fits the parameter's
 * Type. Because InitialValue checks both Purpose and Type, callers should set Persistence purpose
 * and the Type before assigning an initial value. Changing the Type later re-validates an existing
 * persistence initial value against the new type.
 */
using System;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    internal class ParameterBuilder : ProcessDefinitionBuilderWrapper<ParameterDefinition>, IParameterBuilder
    {
        public ParameterBuilder(ProcessDefinitionBuilder builder) : base(builder)
        {
        }

        public IParameterBuilder Ref(out ParameterDefinition parameterDefinition)
        {
            parameterDefinition = GetCurrent();
            return this;
        }

        public IParameterBuilder Name(string name)
        {
            var parameter = GetCurrent();
            parameter.Name = name;
            return this;
        }

        public IParameterBuilder Purpose(ParameterPurpose purpose)
        {
            // Rejected before any change, so the parameter keeps its previous purpose.
            if (purpose == ParameterPurpose.System)
            {
                throw new InvalidOperationException("It is not allowed to set System purpose for parameters.");
            }

            var parameter = GetCurrent();
            parameter.Purpose = purpose;

            // Temporary parameters carry no initial value, so switching to Temporary discards one
            // set earlier.
            if (purpose == ParameterPurpose.Temporary)
            {
                parameter.InitialValue = null;
            }

            return this;
        }

        public IParameterBuilder Type(System.Type type)
        {
            var parameter = GetCurrent();
            // A trial deserialization runs only when the type actually changes on a persistence
            // parameter that already has an initial value; the result is discarded, and on failure
            // Type stays unchanged because the assignment comes afterwards.
            if (parameter.Type != type && parameter != null && parameter.Purpose == ParameterPurpose.Persistence && parameter.InitialValue != null)
            {
                try
                {
                    var _ = ParametersSerializer.Deserialize(parameter.InitialValue, type);
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException("New type must be deserializable from InitialValue.", e);
                }
            }

            parameter.Type = type;
            return this;
        }

        public IParameterBuilder InitialValue(string initialValue)
        {
            var parameter = GetCurrent();
            if (parameter.Purpose != ParameterPurpose.Persistence)
            {
                throw new InvalidOperationException("InitialValue can be set only for persistence parameters.");
            }

            // String-typed parameters skip the check because the raw text is itself the value; any
            // other type must deserialize without throwing before the text is stored.
            if (parameter.Type != typeof(string))
            {
                try
                {
                    var _ = ParametersSerializer.Deserialize(initialValue, parameter.Type);
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException("InitialValue must be deserializable into parameter type.", e);
                }
            }

            parameter.InitialValue = initialValue;
            return this;
        }

        public IParameterBuilder InitialValue(object initialValue)
        {
            var parameter = GetCurrent();
            if (parameter.Purpose != ParameterPurpose.Persistence)
            {
                throw new InvalidOperationException("InitialValue can be set only for persistence parameters.");
            }

            // IsInstanceOfType returns false for null, so a null value is rejected here; instances
            // of derived types pass and are serialized using the declared parameter type.
            if (!parameter.Type.IsInstanceOfType(initialValue))
            {
                throw new InvalidOperationException("InitialValue must be of the same type as the parameter.");
            }

            parameter.InitialValue = ParametersSerializer.Serialize(initialValue, parameter.Type);
            return this;
        }

        public IParameterBuilder ClearInitialValue()
        {
            // Unlike the setters, clearing needs no purpose check.
            var parameter = GetCurrent();
            parameter.InitialValue = null;
            return this;
        }
    }
}
