using System;

namespace RenvoVio.Workflow.Core.Utils
{
    /// <summary>
    /// This class is used to deactivate some value! 
    /// </summary>
    /// <typeparam name="T">Value type</typeparam>
    public sealed class Deactivated<T>
    {
        private readonly T _activatedValue;
        private readonly T _deactivatedValue;
        /// <summary>
        /// Called on every read of Value, so reads can switch between the two values. Both values
        /// are fixed when the object is built.
        /// </summary>
        private readonly Func<bool> _getDeactivated;

        /// <summary>
        /// This property gets an actual value.
        /// </summary>
        public T Value => _getDeactivated() ? _deactivatedValue : _activatedValue;

        /// <summary>
        /// Initializes a new instance of <see cref="Deactivated{T}"/>.
        /// </summary>
        /// <param name="activatedValue">Activated value.</param>
        /// <param name="deactivatedValue">Deactivated value.</param>
        /// <param name="getDeactivated">Function that indicates is value activated or deactivated.</param>
        public Deactivated(T activatedValue, T deactivatedValue, Func<bool> getDeactivated)
        {
            _activatedValue = activatedValue;
            _deactivatedValue = deactivatedValue;
            _getDeactivated = getDeactivated;
        }
    }
}
