using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when a scheme code is missing from the given storage location.
    /// </summary>
    public class SchemeNotFoundException : Exception
    {
        private SchemeNotFoundException(string schemeCode, SchemeLocation location) : base($"Scheme with code '{schemeCode}' was not found in '{location}'.")
        {
        }

        public static SchemeNotFoundException Create(string schemeCode, SchemeLocation location)
        {
            return new SchemeNotFoundException(schemeCode, location);
        }
    }
}
