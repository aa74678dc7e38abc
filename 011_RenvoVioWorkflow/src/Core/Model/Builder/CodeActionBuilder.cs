using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    /// <summary>
    ///     Implements the creation of <see cref="CodeActionDefinition" />.
    /// </summary>
    /// <seealso cref="RenvoVio.Workflow.Core.Model.Builder.ProcessDefinitionBuilderWrapper{RenvoVio.Workflow.Core.Model.CodeActionDefinition}" />
    /// <seealso cref="ICodeActionBuilder" />
    /// <summary>
    /// Initializes a new instance of the <see cref="CodeActionBuilder" /> class.
    /// </summary>
    /// <param name="builder">The builder.</param>
    internal class CodeActionBuilder : ProcessDefinitionBuilderWrapper<CodeActionDefinition>, ICodeActionBuilder
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CodeActionBuilder" /> class.
        /// </summary>
        /// <param name="builder">The builder.</param>
        public CodeActionBuilder(ProcessDefinitionBuilder builder) : base(builder)
        {
        }

        /// <summary>
        /// Sets the <see cref="CodeActionDefinition" /> for builder.
        /// </summary>
        public CodeActionDefinition CodeAction => GetCurrent();

        /// <summary>
        /// Makes this instance of <see cref="CodeActionDefinition" /> to run asynchronously.
        /// </summary>
        public ICodeActionBuilder Async()
        {
            // Async and Sync only toggle one flag; the last call wins.
            GetCurrent().IsAsync = true;
            return this;
        }

        /// <summary>
        /// Makes this instance of <see cref="CodeActionDefinition" /> to run synchronously.
        /// </summary>
        public ICodeActionBuilder Sync()
        {
            GetCurrent().IsAsync = false;
            return this;
        }

        /// <summary>
        /// Sets the <paramref name="code" /> for this instance of <see cref="CodeActionDefinition" />.
        /// </summary>
        /// <param name="code">The code.</param>
        public ICodeActionBuilder Code(string code)
        {
            GetCurrent().ActionCode = code;
            return this;
        }

        /// <summary>
        /// Sets the <paramref name="usings" /> for this instance of <see cref="CodeActionDefinition" />.
        /// </summary>
        /// <param name="usings">The usings.</param>
        public ICodeActionBuilder SetUsings(params string[] usings)
        {
            // Replaces the whole list. Entries are trimmed, blanks and duplicates dropped, and any
            // entry containing ';' throws.
            GetCurrent().Usings = SerializeUsings(usings);
            return this;
        }

        /// <summary>
        /// Add the <paramref name="usings" /> for this instance of <see cref="CodeActionDefinition" />.
        /// </summary>
        /// <param name="usings">The usings.</param>
        public ICodeActionBuilder AddUsings(params string[] usings)
        {
            // Reads the stored string back into a set so Union adds each using once, e.g. "A;B;"
            // plus B and C gives "A;B;C;".
            var current = DeserializeUsings(GetCurrent().Usings);
            GetCurrent().Usings = SerializeUsings(current.Union(usings));
            return this;
        }

        /// <summary>
        /// Remove the <paramref name="usings" /> for this instance of <see cref="CodeActionDefinition" />.
        /// </summary>
        /// <param name="usings">The usings.</param>
        public ICodeActionBuilder RemoveUsings(params string[] usings)
        {
            // Except removes exact, case-sensitive matches of the trimmed stored entries; names
            // not present are ignored.
            var current = DeserializeUsings(GetCurrent().Usings);
            GetCurrent().Usings = SerializeUsings(current.Except(usings));
            return this;
        }

        /// <summary>
        /// Reset the using set to a default value.
        /// </summary>
        public ICodeActionBuilder ClearUsings()
        {
            // The empty string deserializes to an empty set, so later Add calls start from
            // nothing.
            GetCurrent().Usings = string.Empty;
            return this;
        }

        /// <summary>
        /// Sets the <paramref name="usings" /> for this instance of <see cref="CodeActionDefinition" />.
        /// </summary>
        /// <param name="usings">The usings.</param>
        public ICodeActionBuilder SetExcludedUsings(params string[] usings)
        {
            // Excluded usings follow the same format and rules as usings but are stored in their
            // own field.
            GetCurrent().ExcludedUsings = SerializeUsings(usings);
            return this;
        }

        /// <summary>
        /// Add the <paramref name="usings" /> for this instance of <see cref="CodeActionDefinition" />.
        /// </summary>
        /// <param name="usings">The usings.</param>
        public ICodeActionBuilder AddExcludedUsings(params string[] usings)
        {
            var current = DeserializeUsings(GetCurrent().ExcludedUsings);
            GetCurrent().ExcludedUsings = SerializeUsings(current.Union(usings));
            return this;
        }

        /// <summary>
        /// Remove the <paramref name="usings" /> for this instance of <see cref="CodeActionDefinition" />.
        /// </summary>
        /// <param name="usings">The usings.</param>
        public ICodeActionBuilder RemoveExcludedUsings(params string[] usings)
        {
            var current = DeserializeUsings(GetCurrent().ExcludedUsings);
            GetCurrent().ExcludedUsings = SerializeUsings(current.Except(usings));
            return this;
        }

        /// <summary>
        /// Reset the using set to a default value.
        /// </summary>
        public ICodeActionBuilder ClearExcludedUsings()
        {
            GetCurrent().ExcludedUsings = string.Empty;
            return this;
        }

        /// <summary>
        /// Null or empty input gives an empty set; entries are split on ';' and trimmed, and empty
        /// pieces such as the trailing one are skipped.
        /// </summary>
        internal static HashSet<string> DeserializeUsings(string usings) => new HashSet<string>(usings?.Split(';')
                                                                                                      .Select(s => s.Trim())
                                                                                                      .Where(s => !string.IsNullOrEmpty(s))
                                                                                                      .ToArray() ?? Array.Empty<string>());

        /// <summary>
        /// Every non-empty list ends with ';', e.g. ["A ", "B", "A"] gives "A;B;" and an empty list
        /// gives "".
        /// </summary>
        internal static string SerializeUsings(IEnumerable<string> usings)
        {
            var deserializedUsings = usings.Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToArray();
            // ';' is the separator, so a using containing one would split into separate entries
            // when read back; it is rejected instead.
            if (deserializedUsings.Any(s => s.Contains(';')))
            {
                throw new ArgumentException("Using directives cannot contain semicolons.");
            }

            return string.Join(";", deserializedUsings) + (deserializedUsings.Length != 0 ? ";" : string.Empty);
        }
    }
}
