/*
 * Edits a command in fluent style: its name, its parameters, commentary, and localized names for
 * each culture. Ref captures the CommandDefinition.
 */
using System.Globalization;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface ICommandBuilder : IProcessDefinitionBuilder
    {
        ICommandBuilder Ref(out CommandDefinition commandDefinition);
        ICommandBuilder Name(string name);
        /// <summary>
        /// The parameter calls return ICommandParameterBuilder, so the chain can go on to refine
        /// that parameter.
        /// </summary>
        ICommandParameterBuilder CreateCommandParameter(string name, ParameterDefinition parameter);
        ICommandParameterBuilder CreateOrUpdateCommandParameter(string name, ParameterDefinition parameter);
        ICommandParameterBuilder UpdateCommandParameter(string name);
        ICommandBuilder DeleteCommandParameter(string name);
        ICommandBuilder CreateCommentary(string comment);
        ICommandBuilder AppendCommentary(string comment);
        ICommandBuilder DeleteCommentary();
        /// <summary>
        /// isDefault is false unless given, and localizations are keyed by CultureInfo, so each
        /// culture can be deleted on its own.
        /// </summary>
        ICommandBuilder CreateOrUpdateLocalization(CultureInfo culture, string value, bool isDefault = false);
        ICommandBuilder DeleteLocalization(CultureInfo culture);
        ICommandBuilder DeleteAllLocalizations();
    }
}
