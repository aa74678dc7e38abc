using Newtonsoft.Json.Linq;

using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Utils.OneOf;

namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
    /// <summary>
    /// Result of attempt to save form.
    /// </summary>
    /// <seealso cref="RenvoVio.Workflow.Core.Utils.OneOf.OneOfBase{T0,T1,T2}" />
    public sealed class SaveFormResult
        : OneOfBase<SaveFormSuccess, ValidationError, SystemError>
    {
        /// <summary>
        /// The constructor is private, so a result can be created only through the implicit
        /// conversions from SaveFormSuccess, ValidationError or SystemError below, and it always
        /// holds exactly one of them.
        /// </summary>
        private SaveFormResult(OneOf<SaveFormSuccess, ValidationError, SystemError> input) : base(input) { }

        /// <summary>
        /// Gets the type of the result.
        /// </summary>
        /// <value>
        /// The type of the result.
        /// </value>
        public ValidatedResultType ResultType => Match(
            success => ValidatedResultType.Success,
            validationError => ValidatedResultType.ValidationError,
            systemError => ValidatedResultType.SystemError
        );

        /// <summary>
        /// Gets a value indicating whether this instance is success.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is success; otherwise, <c>false</c>.
        /// </value>
        public bool IsSuccess => IsT0;

        /// <summary>
        /// Gets a value indicating whether this instance is validation error.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is validation error; otherwise, <c>false</c>.
        /// </value>
        public bool IsValidationError => IsT1;

        /// <summary>
        /// Gets a value indicating whether this instance is system error.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is system error; otherwise, <c>false</c>.
        /// </value>
        public bool IsSystemError => IsT2;

        /// <summary>
        /// Gets the data of SaveFormSuccess.
        /// </summary>
        /// <value>
        /// The success if a result is <see cref="SaveFormSuccess"/>; otherwise <c>null</c>.
        /// </value>
        public SaveFormSuccess AsSuccess => AsT0;

        /// <summary>
        /// Gets the validation error.
        /// </summary>
        /// <value>
        /// The validation error if a result is <see cref="ValidationError"/>; otherwise <c>null</c>.
        /// </value>
        public ValidationError AsValidationError => AsT1;

        /// <summary>
        /// Gets the system error.
        /// </summary>
        /// <value>
        /// The system error if a result is <see cref="SystemError"/>; otherwise <c>null</c>.
        /// </value>
        public SystemError AsSystemError => AsT2;

        /// <summary>
        /// Gets the data of SaveFormSuccess.
        /// </summary>
        /// <value>
        /// The success if a result is <see cref="SaveFormSuccess"/>; otherwise <c>null</c>.
        /// </value>
        public SaveFormSuccess Success => Match(
            success => success,
            validationError => default(SaveFormSuccess),
            systemError => default(SaveFormSuccess)
        );

        /// <summary>
        /// Gets the system error.
        /// </summary>
        /// <value>
        /// The system error if a result is <see cref="SystemError"/>; otherwise <c>null</c>.
        /// </value>
        public SystemError SystemError => Match(
            success => default(SystemError),
            validationError => default(SystemError),
            systemError => systemError
        );

        /// <summary>
        /// Gets the validation error.
        /// </summary>
        /// <value>
        /// The validation error if a result is <see cref="ValidationError"/>; otherwise <c>null</c>.
        /// </value>
        public ValidationError ValidationError => Match(
            success => default(ValidationError),
            validationError => validationError,
            systemError => default(ValidationError)
        );

        /// <summary>
        /// Performs an implicit conversion from <see cref="SystemError"/> to <see cref="SaveFormResult"/>.
        /// </summary>
        /// <param name="systemError">The system error.</param>
        /// <returns>
        /// The result of the conversion.
        /// </returns>
        public static implicit operator SaveFormResult(SystemError systemError) => new SaveFormResult(systemError);

        /// <summary>
        /// Performs an implicit conversion from <see cref="ValidationError"/> to <see cref="SaveFormResult"/>.
        /// </summary>
        /// <param name="validationError">The validation error.</param>
        /// <returns>
        /// The result of the conversion.
        /// </returns>
        public static implicit operator SaveFormResult(ValidationError validationError) => new SaveFormResult(validationError);

        /// <summary>
        /// Performs an implicit conversion from <see cref="SaveFormSuccess"/> to <see cref="SaveFormResult"/>.
        /// </summary>
        /// <param name="saveFormSuccess">The save form success.</param>
        /// <returns>
        /// The result of the conversion.
        /// </returns>
        public static implicit operator SaveFormResult(SaveFormSuccess saveFormSuccess) => new SaveFormResult(saveFormSuccess);

        /// <summary>
        /// Performs an explicit conversion from <see cref="SaveFormResult"/> to <see cref="SaveFormSuccess"/>.
        /// </summary>
        /// <param name="saveFormResult">The save form result.</param>
        /// <returns>
        /// The result of the conversion.
        /// </returns>
        public static explicit operator SaveFormSuccess(SaveFormResult saveFormResult) => saveFormResult.AsT0;

        /// <summary>
        /// Performs an explicit conversion from <see cref="SaveFormResult"/> to <see cref="ValidationError"/>.
        /// </summary>
        /// <param name="saveFormResult">The save form result.</param>
        /// <returns>
        /// The result of the conversion.
        /// </returns>
        public static explicit operator ValidationError(SaveFormResult saveFormResult) => saveFormResult.AsT1;

        /// <summary>
        /// Performs an explicit conversion from <see cref="SaveFormResult"/> to <see cref="SystemError"/>.
        /// </summary>
        /// <param name="saveFormResult">The save form result.</param>
        /// <returns>
        /// The result of the conversion.
        /// </returns>
        public static explicit operator SystemError(SaveFormResult saveFormResult) => saveFormResult.AsT2;
    }
}
