using System;

namespace RenvoVio.WorkflowServer.Model.Entity;

/// <summary>
/// Thrown by the entity GetValue and SetValue methods when a key names no known column.
/// </summary>
internal class ColumnIsNotExistsException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ColumnIsNotExistsException"/> class.
    /// </summary>
    /// <param name="columnName">Name of the column.</param>
    public ColumnIsNotExistsException(string columnName) : base("Column " + columnName + " is not exists")
    {
    }
}
