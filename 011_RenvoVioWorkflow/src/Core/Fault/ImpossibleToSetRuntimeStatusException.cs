/*
 * Exposes the three standard Exception constructors (none, message, and message plus inner
 * exception) under its own type, so callers can catch it separately.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class ImpossibleToSetRuntimeStatusException: Exception
    {
        public ImpossibleToSetRuntimeStatusException()
        {
        }

        public ImpossibleToSetRuntimeStatusException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ImpossibleToSetRuntimeStatusException(string message) : base(message)
        {
        }
    }
}
