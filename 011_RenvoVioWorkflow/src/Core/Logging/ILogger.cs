/*
 * Declares a disposable logger with three levels, Debug, Error and Info. Each level has four
 * overloads: a message template alone, the template with property values, the template with an
 * exception, or the template with both.
 */
using System;

namespace RenvoVio.Workflow.Core.Logging
{
    public interface ILogger : IDisposable
    {
        void Debug(string messageTemplate);
        /// <summary>
        /// propertyValues is a params array of nullable objects, so callers list the template
        /// values inline and may include nulls.
        /// </summary>
        void Debug(string messageTemplate, params object?[] propertyValues);
        void Debug(Exception exception, string messageTemplate);
        void Debug(Exception exception, string messageTemplate, params object?[] propertyValues);
        void Error(string messageTemplate);
        void Error(string messageTemplate, params object?[] propertyValues);
        void Error(Exception exception, string messageTemplate);
        void Error(Exception exception, string messageTemplate, params object?[] propertyValues);
        void Info(string messageTemplate);
        void Info(string messageTemplate, params object?[] propertyValues);
        void Info(Exception exception, string messageTemplate);
        void Info(Exception exception, string messageTemplate, params object?[] propertyValues);
    }
}
