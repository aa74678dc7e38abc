/*
 * Refines one command parameter: its name, its ParameterDefinition, the required flag, a default
 * value, and commentary.
 */
namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface ICommandParameterBuilder : ICommandBuilder
    {
        /// <summary>
        /// Members marked new hide ICommandBuilder's versions so the chain stays on the parameter
        /// builder. Calls it does not hide continue on the command builder.
        /// </summary>
        new ICommandParameterBuilder Name(string name);
        ICommandParameterBuilder Parameter(ParameterDefinition parameter);
        ICommandParameterBuilder Required();
        ICommandParameterBuilder NotRequired();
        ICommandParameterBuilder DefaultValue(string defaultValue);
        ICommandParameterBuilder DefaultValue(object defaultValue);
        ICommandParameterBuilder ClearDefaultValue();
        new ICommandParameterBuilder CreateCommentary(string comment);
        new ICommandParameterBuilder AppendCommentary(string comment);
        new ICommandParameterBuilder DeleteCommentary();
    }
}
