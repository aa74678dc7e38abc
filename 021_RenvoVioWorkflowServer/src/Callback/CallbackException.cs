/*
 * Exception for failed callback server communication, carrying either an inner exception or a
 * free-text Details string.
 */
using System;

namespace RenvoVio.WorkflowServer.Callback
{
    public class CallbackException: Exception
    {
        public string Details { get; }
        
        public CallbackException(string message, string details) : base(message)
        {
            Details = details;
        }

        public CallbackException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
