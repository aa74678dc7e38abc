/*
 * Raised for type-name text that cannot be parsed or resolved.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class TypeParsingException : Exception
    {
        public TypeParsingException(string message) : base(message)
        {
        }
    }
}
