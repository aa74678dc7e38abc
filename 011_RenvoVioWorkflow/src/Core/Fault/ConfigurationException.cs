/*
 * Its only constructor wraps a caller-supplied message, and there is no overload taking an inner
 * exception.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class ConfigurationException: Exception
    {
        public ConfigurationException(string message) : base(message)
        {
        }
    }
}
