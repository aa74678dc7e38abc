/*
 * Edits a process parameter in fluent style: its name, purpose and CLR type, and an initial value
 * given as a string or object or cleared. Ref captures the ParameterDefinition.
 */
using System;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface IParameterBuilder : IProcessDefinitionBuilder
    {
        IParameterBuilder Ref(out ParameterDefinition parameterDefinition);
        IParameterBuilder Name(string name);
        IParameterBuilder Purpose(ParameterPurpose purpose);
        IParameterBuilder Type(Type type);
        IParameterBuilder InitialValue(string initialValue);
        IParameterBuilder InitialValue(object initialValue);
        IParameterBuilder ClearInitialValue();
    }
}
