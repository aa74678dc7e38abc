/*
 * Pairs a parameter with its serialized value and the database operation that value implies.
 * Create serializes the value and chooses Insert, Update or Delete. CommitFlags then records the
 * outcome back on the wrapped parameter, which the wrapper holds privately and exposes only by
 * name.
 */
using RenvoVio.Workflow.Core.Runtime;
using System;

namespace RenvoVio.Workflow.Core.Model
{
    public sealed class SerializedParameter
    {
        public enum PersistenceOperation
        {
            Insert,
            Update,
            Delete
        }

        private readonly ParameterDefinitionWithValue _parameter;

        public string Name => _parameter.Name;

        public string SerializedValue { get; }

        public PersistenceOperation Operation { get; }

        private SerializedParameter(ParameterDefinitionWithValue parameter, string serializedValue, PersistenceOperation operation)
        {
            _parameter = parameter ?? throw new ArgumentNullException(nameof(parameter));
            SerializedValue = serializedValue;
            Operation = operation;
        }

        public static SerializedParameter Create(ParameterDefinitionWithValue parameter)
        {
            if (parameter == null)
            {
                throw new ArgumentNullException(nameof(parameter));
            }

            // Implicit parameters already hold their value as a string, so it is cast rather than
            // serialized.
            var serializedValue = parameter.IsImplicit
                ? (string)parameter.Value
                : ParametersSerializer.Serialize(parameter.Value, parameter.Type);

            // A null serialized value means Delete. Otherwise, a parameter already in the database
            // gets Update and any other gets Insert.
            var operation = serializedValue == null
                ? PersistenceOperation.Delete
                : parameter.ExistsInDatabase
                    ? PersistenceOperation.Update
                    : PersistenceOperation.Insert;

            return new SerializedParameter(parameter, serializedValue, operation);
        }

        /// <summary>
        /// Delete marks the parameter as absent from the database, while Insert or Update mark it
        /// present. In every case it ends up marked clean.
        /// </summary>
        internal void CommitFlags()
        {
            if (Operation == PersistenceOperation.Delete)
            {
                _parameter.MarkAsNotExistsInDatabase();
            }
            else
            {
                _parameter.MarkAsExistsInDatabase();
            }

            _parameter.MarkAsClean();
        }
    }
}
