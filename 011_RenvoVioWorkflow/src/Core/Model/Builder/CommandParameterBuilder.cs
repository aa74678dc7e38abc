/*
 * Edits one command input parameter (a ParameterDefinitionReference) in a fluent chain. The owning
 * CommandBuilder creates a single instance and, in its create or update methods, points Current at
 * the chosen parameter before returning this builder, so every parameter-level call acts on
 * whichever parameter was last selected. The type and default-value setters check each other so
 * that a stored default stays deserializable into the parameter type. Members of ICommandBuilder
 * are forwarded to the owning command builder, so a chain can move from parameter calls back to
 * command calls without a cast.
 */
using System;
using System.Globalization;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    /// <summary>
    /// Implements the creation of <see cref="ParameterDefinitionReference" />.
    /// </summary>
    /// <seealso cref="ProcessDefinitionBuilderWrapper{ParameterDefinitionReference}" />
    /// <seealso cref="ICommandParameterBuilder" />
    internal class CommandParameterBuilder : ProcessDefinitionBuilderWrapper<ParameterDefinitionReference>, ICommandParameterBuilder
    {
        /// <summary>
        /// The owning command builder. Every ICommandBuilder member below forwards to it, so those
        /// calls act on the command, not on the current parameter.
        /// </summary>
        private ICommandBuilder Builder { get; }

        public CommandParameterBuilder(CommandBuilder commandBuilder) : base(commandBuilder)
        {
            Builder = commandBuilder;
        }

        /// <summary>
        /// Gives the command parameter a <paramref name="name"/>.
        /// </summary>
        /// <param name="name">The name.</param>
        public ICommandParameterBuilder Name(string name)
        {
            var currentParameter = GetCurrent();
            currentParameter.Name = name;
            return this;
        }

        /// <summary>
        /// Sets the <paramref name="parameter"/> for command parameter.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        public ICommandParameterBuilder Parameter(ParameterDefinition parameter)
        {
            var currentParameter = GetCurrent();
            // The compatibility check runs only when a type is already set, the new type differs
            // and a default exists; in every other case the new definition is assigned with no
            // check.
            if (currentParameter.Parameter != null && currentParameter.Parameter.Type != parameter.Type && currentParameter.DefaultValue != null)
            {
                // Trying to deserialize DefaultValue to a new type to ensure they are compatible.
                try
                {
                    // The result is discarded and the call is made only to see whether it throws.
                    // If it does, the exception below is raised and the reference keeps its old
                    // parameter definition.
                    var _ = ParametersSerializer.Deserialize(currentParameter.DefaultValue, parameter.Type);
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException("New parameter type must be deserializable from DefaultValue.", e);
                }
            }
            currentParameter.Parameter = parameter;
            return this;
        }

        /// <summary>
        /// Sets what the command parameter is required to be set.
        /// </summary>
        public ICommandParameterBuilder Required()
        {
            var currentParameter = GetCurrent();
            currentParameter.IsRequired = true;
            return this;
        }

        /// <summary>
        /// Sets what the command parameter is not required to be set.
        /// </summary>
        public ICommandParameterBuilder NotRequired()
        {
            var currentParameter = GetCurrent();
            currentParameter.IsRequired = false;
            return this;
        }

        /// <summary>
        /// Sets the <paramref name="defaultValue" /> for the command parameter.
        /// </summary>
        /// <param name="defaultValue">The default value.</param>
        public ICommandParameterBuilder DefaultValue(string defaultValue)
        {
            var currentParameter = GetCurrent();
            // The type is needed to validate the value, so Parameter must be called before a
            // default can be set.
            if (currentParameter.Parameter == null)
            {
                throw new InvalidOperationException("Parameter is not set.");
            }
            // A string parameter takes the text as it is. Any other type must deserialize from it;
            // a text that fails to deserialize is rejected and the old default is kept.
            if (currentParameter.Parameter.Type != typeof(string))
            {
                // Trying to deserialize DefaultValue to a parameter type to ensure they are compatible.
                try
                {
                    var _ = ParametersSerializer.Deserialize(defaultValue, currentParameter.Parameter.Type);
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException("DefaultValue must be deserializable into parameter type.", e);
                }
            }
            currentParameter.DefaultValue = defaultValue;
            return this;
        }

        /// <summary>
        /// Sets the <paramref name="defaultValue"/> for the command parameter.
        /// </summary>
        /// <param name="defaultValue">The default value.</param>
        public ICommandParameterBuilder DefaultValue(object defaultValue)
        {

            var currentParameter = GetCurrent();
            if (currentParameter.Parameter == null)
            {
                throw new InvalidOperationException("Parameter is not set.");
            }
            // IsInstanceOfType returns false for null, so a null default throws here and
            // ClearDefaultValue is the way to remove a default. Instances of subtypes of the
            // parameter type pass.
            if (!currentParameter.Parameter.Type.IsInstanceOfType(defaultValue))
            {
                throw new InvalidOperationException("DefaultValue must be of the same type as the parameter.");
            }
            // The declared parameter type, not the runtime type of the value, is passed to the
            // serializer.
            currentParameter.DefaultValue =
                ParametersSerializer.Serialize(defaultValue, currentParameter.Parameter.Type);
            return this;
        }

        /// <summary>
        /// Sets the empty default value for the command parameter.
        /// </summary>
        public ICommandParameterBuilder ClearDefaultValue()
        {
            var currentParameter = GetCurrent();
            currentParameter.DefaultValue = null;
            return this;
        }

        /// <summary>
        /// Creates the commentary.
        /// </summary>
        /// <param name="comment">The comment.</param>
        public ICommandParameterBuilder CreateCommentary(string comment)
        {
            var currentParameter = GetCurrent();
            currentParameter.Comment = comment;
            return this;
        }

        /// <summary>
        /// Appends the commentary.
        /// </summary>
        /// <param name="comment">The comment.</param>
        public ICommandParameterBuilder AppendCommentary(string comment)
        {
            var currentParameter = GetCurrent();
            // Emptiness is tested before null is replaced, so a newline is added only when text
            // was already there: "a" then "b" gives "a\nb", while null or "" then "b" gives "b".
            var isCommentNotEmpty = !string.IsNullOrEmpty(currentParameter.Comment);
            currentParameter.Comment ??= string.Empty;

            if (isCommentNotEmpty)
            {
                currentParameter.Comment += "\n";
            }

            currentParameter.Comment += comment;
            return this;
        }

        /// <summary>
        /// Deletes the commentary.
        /// </summary>
        public ICommandParameterBuilder DeleteCommentary()
        {
            var currentParameter = GetCurrent();
            currentParameter.Comment = null;
            return this;
        }

        /// <summary>
        /// Translations are keyed by the command name, so localization calls made from the
        /// parameter chain apply to the command, not to this parameter. The command builder is
        /// returned, which ends the parameter part of the chain.
        /// </summary>
        public ICommandBuilder CreateOrUpdateLocalization(CultureInfo culture, string value, bool isDefault = false)
        {
            return Builder.CreateOrUpdateLocalization(culture, value, isDefault);
        }

        public ICommandBuilder DeleteLocalization(CultureInfo culture)
        {
            return Builder.DeleteLocalization(culture);
        }

        public ICommandBuilder DeleteAllLocalizations()
        {
            return Builder.DeleteAllLocalizations();
        }

        public ICommandBuilder Ref(out CommandDefinition commandDefinition)
        {
            return Builder.Ref(out commandDefinition);
        }

        /// <summary>
        /// Called through ICommandBuilder this renames the command, while the public Name above
        /// renames the parameter. The same split holds for the three commentary methods below.
        /// </summary>
        ICommandBuilder ICommandBuilder.Name(string name)
        {
            return Builder.Name(name);
        }

        /// <summary>
        /// Forwarded calls that select a parameter reset the shared Current, so after them this
        /// same instance edits the newly selected parameter.
        /// </summary>
        public ICommandParameterBuilder CreateCommandParameter(string name, ParameterDefinition parameter)
        {
            return Builder.CreateCommandParameter(name, parameter);
        }

        public ICommandParameterBuilder CreateOrUpdateCommandParameter(string name, ParameterDefinition parameter)
        {
            return Builder.CreateOrUpdateCommandParameter(name, parameter);
        }

        public ICommandParameterBuilder UpdateCommandParameter(string name)
        {
            return Builder.UpdateCommandParameter(name);
        }

        public ICommandBuilder DeleteCommandParameter(string name)
        {
            return Builder.DeleteCommandParameter(name);
        }

        ICommandBuilder ICommandBuilder.CreateCommentary(string comment)
        {
            return Builder.CreateCommentary(comment);
        }

        ICommandBuilder ICommandBuilder.AppendCommentary(string comment)
        {
            return Builder.AppendCommentary(comment);
        }

        ICommandBuilder ICommandBuilder.DeleteCommentary()
        {
            return Builder.DeleteCommentary();
        }
    }
}
