/*
 * Reports a missing parameter, quoting the parameter name and the scheme code in the message.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class ParameterNotFoundException: Exception
    {
        public ParameterNotFoundException(string parameterName, string schemeCode):base($"Parameter with name '{parameterName}' was not found in '{schemeCode}' scheme.")
        {

        }
    }
}
