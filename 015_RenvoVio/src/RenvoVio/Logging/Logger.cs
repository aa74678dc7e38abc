/*
 * Adapts a Serilog logger to the workflow ILogger interface. Debug, Info and Error calls, with or
 * without an exception and property values, map onto Serilog's Debug, Information and Error.
 * Overloads that take an exception log through the logger that CreateExceptionLogger returns for
 * that exception, not directly through the wrapped one. Dispose passes disposal on to the wrapped
 * Serilog logger and its sinks.
 */
using System;
using RenvoVio.Workflow.Core.Logging;
using Serilog;
using ILogger = RenvoVio.Workflow.Core.Logging.ILogger;

namespace RenvoVio.Logging
{
    public partial class Logger : ILogger, IDisposable
    {
        /// <summary>
        /// This instance owns the wrapped logger, and Dispose disposes it, so it should not be
        /// shared with something that keeps logging afterwards.
        /// </summary>
        private readonly Serilog.Core.Logger _serilogLogger;
        
        public Logger(Serilog.Core.Logger logger)
        {
            // Null is rejected here so that no logging call needs its own null check.
            _serilogLogger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void Debug(string messageTemplate, params object[] propertyValues)
        {
            _serilogLogger.Debug(messageTemplate, propertyValues);
        }

        public void Debug(string messageTemplate)
        {
            // Without property values, the text is still treated as a message template; any holes
            // in it stay unbound.
            _serilogLogger.Debug(messageTemplate);
        }

        public void Debug(Exception exception, string messageTemplate)
        {
            CreateExceptionLogger(exception).Debug(messageTemplate);
        }

        public void Debug(Exception exception, string messageTemplate, params object[] propertyValues)
        {
            CreateExceptionLogger(exception).Debug(messageTemplate, propertyValues);
        }

        public void Error(Exception exception, string messageTemplate, params object[] propertyValues)
        {
            CreateExceptionLogger(exception).Error(messageTemplate, propertyValues);
        }

        public void Error(string messageTemplate)
        {
            _serilogLogger.Error(messageTemplate);
        }

        public void Error(Exception exception, string messageTemplate)
        {
            CreateExceptionLogger(exception).Error(messageTemplate);
        }

        public void Error(string messageTemplate, params object[] propertyValues)
        {
            _serilogLogger.Error(messageTemplate, propertyValues);
        }

        public void Info(string messageTemplate, params object[] propertyValues)
        {
            _serilogLogger.Information(messageTemplate, propertyValues);
        }

        public void Info(Exception exception, string messageTemplate, params object[] propertyValues)
        {
            CreateExceptionLogger(exception).Information(messageTemplate, propertyValues);
        }

        public void Info(Exception exception, string messageTemplate)
        {
            CreateExceptionLogger(exception).Information(messageTemplate);
        }

        public void Info(string messageTemplate)
        {
            _serilogLogger.Information(messageTemplate);
        }

        /// <summary>
        /// After this the wrapped logger's sinks are released, so further logging calls should not
        /// be expected to write anything.
        /// </summary>
        public void Dispose()
        {
            _serilogLogger.Dispose();
        }
    }
}
