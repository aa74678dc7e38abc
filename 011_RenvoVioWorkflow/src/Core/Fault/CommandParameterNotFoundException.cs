/*
 * Reports a parameter missing from a command; the message names the parameter, the command and the
 * scheme code.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class CommandParameterNotFoundException: Exception
    {
        public CommandParameterNotFoundException(string commandName, string parameterName, string schemeCode) :
            base($"Command parameter with name '{parameterName}' is not found in command '{commandName}' in scheme '{schemeCode}'")
        {
        }
    }
}
