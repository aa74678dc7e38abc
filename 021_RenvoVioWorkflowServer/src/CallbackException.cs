/*
 * An exception that carries a message along with either a details string or a wrapped inner
 * exception.
 */
using System;

namespace RenvoVio.WorkflowServer
{
    public class CallbackException : Exception
    {
        public string Details { get; }

        public CallbackException(string message, string details)
            : base(message)
        {
            Details = details;
        }

        /// <summary>
        /// Details stays null when this constructor is used.
        /// </summary>
        public CallbackException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
