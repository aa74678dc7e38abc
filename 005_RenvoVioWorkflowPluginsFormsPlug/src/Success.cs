/*
 * Holds a two-case result: success with no data, or a SystemError. The single Success.Value marker
 * and the implicit conversions let a method return either one directly.
 */
using RenvoVio.Workflow.Core.Utils.OneOf;

namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
    internal record Success
    {
        /// <summary>
        /// A record with no members compares equal to every other instance, so one shared value
        /// serves all callers.
        /// </summary>
        public static readonly Success Value = new();
    }

    internal sealed class SuccessOrError : OneOfBase<Success, SystemError>
    {
        private SuccessOrError(OneOf<Success, SystemError> input) : base(input) { }

        public bool IsSuccess => IsT0;
        public bool IsError => IsT1;
        public SystemError SystemError => AsT1;

        public static implicit operator SuccessOrError(Success success) => new SuccessOrError(success);
        public static implicit operator SuccessOrError(SystemError systemError) => new SuccessOrError(systemError);
    }
}
