/*
 * Reports a duplicate parameter name, quoting the parameter name and scheme code in the message.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class ParameterAlreadyExistsException: Exception
    {
        public ParameterAlreadyExistsException(string parameterName, string schemeCode):base($"Parameter with name '{parameterName}' already exists in '{schemeCode}' scheme.")
        {

        }
    }
}
