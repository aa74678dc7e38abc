using System.Collections.Immutable;

namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
    /// <summary>
    /// Represents the result of validating a form value.
    /// </summary>
    public class FormValidationResult
    {
        /// <summary>
        /// Gets or initializes a value indicating whether this instance is valid.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is valid; otherwise, <c>false</c>.
        /// </value>
        public bool IsValid { get; init; } = true;

        /// <summary>
        /// Gets or initializes the errors.
        /// </summary>
        /// <value>
        /// The errors.
        /// </value>
        public ImmutableDictionary<string, object> Errors { get; init; } = ImmutableDictionary<string, object>.Empty;

        /// <summary>
        /// Gets a validation result that indicates that form value is valid.
        /// </summary>
        public static FormValidationResult Valid { get; } =
            new FormValidationResult
            {
                IsValid = true
            };
    }
}
