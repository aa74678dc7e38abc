using System;

namespace RenvoVio.Logging
{
    public partial class Logger
    {
        /// <summary>
        /// The exception is destructured into the "ExceptionInfo" property, which the database
        /// sink stores in its own column and the file targets write with the other properties.
        /// </summary>
        private Serilog.ILogger CreateExceptionLogger(Exception exception)
        {
            return _serilogLogger.ForContext("ExceptionInfo", exception, true);
        }
    }
}
