/*
 * Has only the implicit parameterless constructor, hence Exception's default message.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class CommandNotValidForStateException: Exception
    {
       
    }
}
