/*
 * Reports a duplicate parameter inside a command; the message names the parameter, the command and
 * the scheme code.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class CommandParameterAlreadyExistsException: Exception
    {
        public CommandParameterAlreadyExistsException(string commandName, string parameterName, string schemeCode) :
            base($"Command parameter with name '{parameterName}' already exists in command '{commandName}' in scheme '{schemeCode}'")
        {
        }
    }
}
