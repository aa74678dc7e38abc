using System;
using System.Globalization;
using System.Linq;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    /// <summary>
    ///     Implements the creation of <see cref="CommandDefinition" />.
    /// </summary>
    /// <seealso cref="RenvoVio.Workflow.Core.Model.Builder.ProcessDefinitionBuilderWrapper{RenvoVio.Workflow.Core.Model.CommandDefinition}" />
    /// <seealso cref="ICommandBuilder" />
    /// <summary>
    /// Initializes a new instance of the <see cref="CommandBuilder" /> class.
    /// </summary>
    /// <param name="builder">The builder.</param>
    internal class CommandBuilder : ProcessDefinitionBuilderWrapper<CommandDefinition>, ICommandBuilder
    {
        /// <summary>
        /// One parameter builder is shared by all parameter calls; each call repoints its Current,
        /// so an earlier returned builder then edits the newest parameter.
        /// </summary>
        private readonly CommandParameterBuilder _parameterBuilder;

        public CommandBuilder(ProcessDefinitionBuilder builder) : base(builder)
        {
            _parameterBuilder = new CommandParameterBuilder(this);
        }

        /// <summary>
        /// Provides access to an existing command via <paramref name="commandDefinition" /> for editing.
        /// </summary>
        /// <param name="commandDefinition">The command definition.</param>
        public ICommandBuilder Ref(out CommandDefinition commandDefinition)
        {
            commandDefinition = GetCurrent();
            return this;
        }

        /// <summary>
        /// Gives the command a <paramref name="name" />.
        /// </summary>
        /// <param name="name">The name.</param>
        public ICommandBuilder Name(string name)
        {
            var current = GetCurrent();
            current.Name = name;
            return this;
        }

        /// <summary>
        /// Creates the command parameter.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="parameter">The parameter.</param>
        /// <returns></returns>
        /// <exception cref="RenvoVio.Workflow.Core.Fault.CommandParameterAlreadyExistsException"></exception>
        public ICommandParameterBuilder CreateCommandParameter(string name, ParameterDefinition parameter)
        {
            var currentCommand = GetCurrent();
            // SingleOrDefault throws if the list already holds two parameters with this name; the
            // lookup is an exact, case-sensitive match.
            var param = currentCommand.InputParameters?.SingleOrDefault(p => p.Name == name);
            // Names must be unique within the command, so a duplicate throws before the list is
            // touched.
            if (param != null)
            {
                throw new CommandParameterAlreadyExistsException(currentCommand.Name, name, ProcessDefinition.Name);
            }

            var commandParameterDefinition = new ParameterDefinitionReference
            {
                Name = name,
                Parameter = parameter
            };

            (currentCommand.InputParameters ??= new()).Add(commandParameterDefinition);

            _parameterBuilder.Current = commandParameterDefinition;
            return _parameterBuilder;
        }

        /// <summary>
        /// Create (if not exist) or update (if exist) the command parameter.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="parameter">The parameter.</param>
        /// <returns></returns>
        public ICommandParameterBuilder CreateOrUpdateCommandParameter(string name, ParameterDefinition parameter)
        {
            var currentCommand = GetCurrent();
            var param = currentCommand.InputParameters?.SingleOrDefault(p => p.Name == name);
            var commandParameterReference = param ?? (new ParameterDefinitionReference { Name = name });
            // The type check runs only when a parameter with this name exists, already has a type
            // and a stored default; if the default cannot be read as the new type, it throws and
            // nothing changes.
            if (param != null && param.Parameter != null && param.Parameter.Type != parameter.Type && param.DefaultValue != null)
            {
                // Trying to deserialize DefaultValue to a new type to ensure they are compatible.
                try
                {
                    var _ = ParametersSerializer.Deserialize(param.DefaultValue, parameter.Type);
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException("New parameter type must be deserializable from DefaultValue.", e);
                }
            }
            // Replacing the parameter keeps the existing default value, required flag and comment.
            commandParameterReference.Parameter = parameter;
            // Only a new reference is added; an existing one was already changed in place.
            if (param == null)
            {
                (currentCommand.InputParameters ??= new()).Add(commandParameterReference);
            }

            _parameterBuilder.Current = commandParameterReference;
            return _parameterBuilder;
        }

        /// <summary>
        /// Update the existing command parameter.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        /// <exception cref="RenvoVio.Workflow.Core.Fault.CommandParameterNotFoundException"></exception>
        public ICommandParameterBuilder UpdateCommandParameter(string name)
        {
            var currentCommand = GetCurrent();
            var commandParameter = currentCommand.InputParameters?.SingleOrDefault(p => p.Name == name);
            // Unlike CreateOrUpdate, a missing name is an error here rather than creating the
            // parameter.
            if (commandParameter == null)
            {
                throw new CommandParameterNotFoundException(currentCommand.Name, name, ProcessDefinition.Name);
            }

            _parameterBuilder.Current = commandParameter;
            return _parameterBuilder;
        }

        /// <summary>
        /// Deletes the command parameter.
        /// </summary>
        /// <param name="name">The name.</param>
        public ICommandBuilder DeleteCommandParameter(string name)
        {
            var currentCommand = GetCurrent();
            var commandParameter = currentCommand.InputParameters?.SingleOrDefault(p => p.Name == name);
            // Deleting a name that is not there does nothing.
            if (commandParameter != null)
            {
                currentCommand.InputParameters?.Remove(commandParameter);
            }

            return this;
        }

        /// <summary>
        /// Creates the commentary.
        /// </summary>
        /// <param name="comment">The comment.</param>
        public ICommandBuilder CreateCommentary(string comment)
        {
            var command = GetCurrent();
            command.Comment = comment;
            return this;
        }

        /// <summary>
        /// Appends the commentary.
        /// </summary>
        /// <param name="comment">The comment.</param>
        public ICommandBuilder AppendCommentary(string comment)
        {
            var process = GetCurrent();

            // The check runs before null is turned into empty, so null and "" both skip the
            // newline; "a" plus "b" gives "a\nb".
            var isCommentNotEmpty = !string.IsNullOrEmpty(process.Comment);
            process.Comment ??= string.Empty;

            if (isCommentNotEmpty)
            {
                process.Comment += "\n";
            }

            process.Comment += comment;
            return this;
        }

        /// <summary>
        /// Deletes the commentary.
        /// </summary>
        public ICommandBuilder DeleteCommentary()
        {
            var command = GetCurrent();
            command.Comment = null;
            return this;
        }

        /// <summary>
        /// Creates or Update Localization for <see cref="CommandDefinition" />.
        /// </summary>
        /// <param name="culture">The culture.</param>
        /// <param name="value">The value.</param>
        /// <param name="isDefault">if set to <c>true</c> [is default].</param>
        public ICommandBuilder CreateOrUpdateLocalization(CultureInfo culture, string value, bool isDefault = false)
        {
            Translation translation;
            // Translations are matched by command name, type and culture name; renaming the
            // command later leaves its translations behind under the old name.
            ProcessDefinition.Localization ??= new();

            // Culture here is matched ignoring case, but DeleteLocalization matches it exactly, so
            // a translation stored as "EN-us" is updated here yet not found there.
            translation = ProcessDefinition.Localization.SingleOrDefault(t =>
                t.ObjectName == GetCurrent().Name && t.Type == LocalizeType.Command && t.Culture.Equals(
                                                                                          culture.Name,
                                                                                          StringComparison.OrdinalIgnoreCase));
            if (translation == null)
            {
                translation = new Translation
                {
                    ObjectName = GetCurrent().Name,
                    Type = LocalizeType.Command,
                    Culture = culture.Name
                };

                ProcessDefinition.Localization.Add(translation);
            }

            translation.Value = value;
            // The default flag is overwritten on each call, so calling it again without isDefault
            // clears a default set earlier.
            translation.IsDefault = isDefault;
            return this;
        }

        /// <summary>
        /// Deletes the localization.
        /// </summary>
        /// <param name="culture">The culture.</param>
        /// <returns></returns>
        public ICommandBuilder DeleteLocalization(CultureInfo culture)
        {
            // With no localization list, there is nothing to delete and no list is created.
            if (ProcessDefinition.Localization == null)
            {
                return this;
            }

            var translation = ProcessDefinition.Localization.SingleOrDefault(t =>
                t.ObjectName == GetCurrent().Name && t.Type == LocalizeType.Command && t.Culture == culture.Name);

            if (translation != null)
            {
                ProcessDefinition.Localization.Remove(translation);
            }

            return this;
        }

        /// <summary>
        /// Deletes all localizations.
        /// </summary>
        /// <returns></returns>
        public ICommandBuilder DeleteAllLocalizations()
        {
            if (ProcessDefinition.Localization == null)
            {
                return this;
            }

            // Removes only this command's translations in every culture; other commands and other
            // types stay.
            ProcessDefinition.Localization.RemoveAll(t =>
                                                         t.ObjectName == GetCurrent().Name && t.Type == LocalizeType.Command);

            return this;
        }
    }
}
