/*
 * Formats message with args through string.Format; a placeholder without a matching argument
 * throws FormatException during construction.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class InvalidParameterValueException: Exception
    {
        public InvalidParameterValueException(string message, params object[] args): base(string.Format(message, args))
        {
        }
    }
}
