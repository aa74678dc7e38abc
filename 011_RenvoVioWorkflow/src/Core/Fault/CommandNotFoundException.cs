/*
 * Reports a missing command, with either a caller-supplied message or one built from the command
 * name and scheme code.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class CommandNotFoundException: Exception
    {
        public CommandNotFoundException(string message) : base(message)
        {

        }

        public CommandNotFoundException(string commandName, string schemeCode): base($"Command with name '{commandName}' was not found in '{schemeCode}' scheme.")
        {
           
        }
    }
}
