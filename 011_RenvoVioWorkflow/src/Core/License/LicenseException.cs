/*
 * Base exception for licence failures; its internal constructor limits creation to this assembly.
 */
using System;

namespace RenvoVio.Workflow.Core.License
{
    internal class LicenseException : Exception
    {
        internal LicenseException(string message) : base(message)
        {
        }
    }
}
