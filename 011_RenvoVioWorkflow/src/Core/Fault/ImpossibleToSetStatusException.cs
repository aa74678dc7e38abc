/*
 * Offers the parameterless, message, and message-plus-inner-exception constructors of Exception,
 * so this failure can be caught as its own type.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class ImpossibleToSetStatusException: Exception
    {
        public ImpossibleToSetStatusException()
        {
        }

        public ImpossibleToSetStatusException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ImpossibleToSetStatusException(string message) : base(message)
        {
        }
    }
}
