namespace RenvoVio.DataEngine.Sql;

/// <summary>
/// Per-provider settings of the statements a context runs.
/// </summary>
public class SqlOptions
{
    /// <summary>
    /// Schema the tables are qualified with; none means the connection's default.
    /// </summary>
    public string? DatabaseSchema { get; set; }

    /// <summary>
    /// Seconds; 0 keeps the ADO.NET provider's default.
    /// </summary>
    public int CommandTimeout { get; set; }

    /// <summary>
    /// Sees every failed statement before the exception is rethrown.
    /// </summary>
    public Action<Exception>? ExceptionHandler { get; set; }

    /// <summary>
    /// Sees the SQL of every statement before it runs.
    /// </summary>
    public Action<string>? LogQueryAction { get; set; }
}
