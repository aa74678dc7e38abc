/*
 * Builds its message through string.Format over args, so literal braces must be written doubled.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class InvalidJsonParameterValueException: Exception
    {
        public InvalidJsonParameterValueException(string message, params object[] args): base(string.Format(message, args))
        {
        }
    }
}
