/*
 * Reports a duplicate command name, quoting the command name and scheme code in the message.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class CommandAlreadyExistsException: Exception
    {
        public CommandAlreadyExistsException(string commandName, string schemeCode) : base($"Command with name '{commandName}' already exists in '{schemeCode}' scheme.")
        {
        }
    }
}
