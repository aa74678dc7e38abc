/*
 * Adds no members, so it offers only the parameterless constructor and the default message.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class InitialActivityNotFoundException : Exception
    {
    }
}
