/*
 * Converts a DateTime to runtime time: local time by default, or UTC when
 * UseUtcDateTimeAsRuntimeTime is set. The nullable overload maps null to null.
 */
using System;

namespace RenvoVio.Workflow.Core.Runtime
{
    public static class WorkflowRuntimeTimeExtensions
    {
        public static DateTime? ToRuntimeTime(this WorkflowRuntime runtime, DateTime? dateTime)
        {
            if (!dateTime.HasValue)
            {
                return null;
            }

            return runtime.ToRuntimeTime(dateTime.Value);
        }

        public static DateTime ToRuntimeTime(this WorkflowRuntime runtime, DateTime dateTime)
        {
            if (!runtime.Settings.UseUtcDateTimeAsRuntimeTime)
            {
                // ToLocalTime treats a value of DateTimeKind.Unspecified as UTC.
                return dateTime.ToLocalTime();
            }

            return dateTime.ToUniversalTime();
        }
    }
}
