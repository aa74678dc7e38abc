/*
 * Formats its message with string.Format, so literal braces in the message must be doubled.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class InvalidCommandException: Exception
    {
        public InvalidCommandException(string message, params object[] args): base(string.Format(message, args))
        {
        }
    }
}
