/*
 * An exception type that passes the caller's message unchanged to Exception.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class SchemeNotValidException : Exception
    {
        public SchemeNotValidException(string message) : base(message)
        {
        }
    }
}
