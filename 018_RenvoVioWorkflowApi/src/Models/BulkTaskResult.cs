/*
 * Wraps the outcome of one task in a bulk run for the API, with its state, result, exception and
 * timing. MapFromCoreModel builds it from the core runtime's result of the same shape and converts
 * the payload with a function the caller supplies.
 */
using System;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;
using JsonNET = Newtonsoft.Json;

namespace RenvoVio.Workflow.Api.Models
{
    internal record BulkTaskResult<TResult>
    {
        /// <summary>
        /// Both converter attributes are needed so that Newtonsoft.Json and System.Text.Json each
        /// write the state as its name rather than its number.
        /// </summary>
        [JsonNET.JsonConverter(typeof(StringEnumConverter))]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public BulkTaskState State { get; init; }

        public TResult Result { get; init; }

        public ExceptionModel Exception { get; init; }

        public DateTimeOffset? StartedAt { get; init; }

        public DateTimeOffset? FinalizedAt { get; init; }

        public TimeSpan? Duration { get; init; }

        public BulkTaskResult(
            BulkTaskState state,
            TResult result = default,
            ExceptionModel exception = null,
            DateTimeOffset? startedAt = default,
            DateTimeOffset? finalizedAt = default,
            TimeSpan? duration = default
        )
        {
            State = state;
            Result = result;
            Exception = exception;
            StartedAt = startedAt;
            FinalizedAt = finalizedAt;
            Duration = duration;
        }

        /// <summary>
        /// The state is matched by name, so every core state name must exist in BulkTaskState or
        /// Enum.Parse throws. convertResultFunc runs even when the core result is default, and the
        /// exception is wrapped only when present.
        /// </summary>
        public static BulkTaskResult<TResult> MapFromCoreModel<TCoreResult>(Core.Runtime.Bulk.BulkTaskResult<TCoreResult> bulkTaskResult, Func<TCoreResult, TResult> convertResultFunc)
            => new BulkTaskResult<TResult>(
                Enum.Parse<BulkTaskState>(bulkTaskResult.State.ToString()),
                convertResultFunc.Invoke(bulkTaskResult.Result),
                bulkTaskResult.Exception is not null ? new ExceptionModel(bulkTaskResult.Exception) : null,
                bulkTaskResult.StartedAt,
                bulkTaskResult.FinalizedAt,
                bulkTaskResult.Duration
            );
    }
}
