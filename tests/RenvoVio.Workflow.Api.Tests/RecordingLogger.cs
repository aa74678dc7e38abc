/*
 * Collects the Info entries the runtime writes as template and value pairs in a thread-safe queue,
 * so tests can assert on what was logged; the Debug, Error and Dispose members do nothing.
 */
using System;
using System.Collections.Concurrent;
using RenvoVio.Workflow.Core.Logging;

namespace RenvoVio.Workflow.Api.Tests;

/// <summary>
/// Keeps the Info entries the runtime writes; the other levels are dropped.
/// </summary>
internal sealed class RecordingLogger : ILogger
{
    /// <summary>
    /// A concurrent queue lets the runtime enqueue from its own threads while a test reads, and
    /// entries stay in arrival order.
    /// </summary>
    public ConcurrentQueue<(string Template, object[] Values)> Infos { get; } = new();

    /// <summary>
    /// A null params array is stored as an empty array, so readers can deconstruct an entry and use
    /// Values without a null check.
    /// </summary>
    public void Info(string messageTemplate, params object[] propertyValues) => Infos.Enqueue((messageTemplate, propertyValues ?? []));
    public void Info(string messageTemplate) => Info(messageTemplate, []);
    /// <summary>
    /// The exception is not kept; only the template is recorded, with no values.
    /// </summary>
    public void Info(Exception exception, string messageTemplate) => Info(messageTemplate, []);
    public void Info(Exception exception, string messageTemplate, params object[] propertyValues) => Info(messageTemplate, propertyValues);
    public void Debug(string messageTemplate) { }
    public void Debug(string messageTemplate, params object[] propertyValues) { }
    public void Debug(Exception exception, string messageTemplate) { }
    public void Debug(Exception exception, string messageTemplate, params object[] propertyValues) { }
    public void Error(string messageTemplate) { }
    public void Error(string messageTemplate, params object[] propertyValues) { }
    public void Error(Exception exception, string messageTemplate) { }
    public void Error(Exception exception, string messageTemplate, params object[] propertyValues) { }
    public void Dispose() { }
}
