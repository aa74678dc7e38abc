using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// The parse failures, if any, are kept together as the inner exception.
    /// </summary>
    public class WrongParameterTypeException : Exception
    {
        public WrongParameterTypeException(string parameterName, string parameterType, List<Exception> parsingExceptions) :
            base($"Parameter with name '{parameterName}' has wrong type '{parameterType}'.", parsingExceptions.Any() ? new AggregateException(parsingExceptions) : null)
        {
        }
    }
}
