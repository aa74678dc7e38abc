/*
 * Reports a duplicate code action; the message names the action, its CodeActionType through the
 * enum's ToString, and the scheme code.
 */
using System;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Fault
{
    public class CodeActionAlreadyExistsException : Exception
    {
        public CodeActionAlreadyExistsException(string codeActionName, CodeActionType type, string schemeCode) : base($"Code action with name '{codeActionName}' and type '{type}' already exists in '{schemeCode}' scheme.")
        {
        }
    }
}
