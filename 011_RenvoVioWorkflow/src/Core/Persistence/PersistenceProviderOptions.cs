using System;

namespace RenvoVio.Workflow.Core.Persistence;

/// <summary>
/// Specifies the parameters for the persistence provider.
/// </summary>
public class PersistenceProviderOptions
{
    /// <param name="connectionString">Database connection string</param>
    /// <exception cref="ArgumentException"></exception>
    public PersistenceProviderOptions(string connectionString)
    {
        // Null, empty and whitespace-only strings are all rejected.
        if (String.IsNullOrWhiteSpace(connectionString))
        {
            throw new ArgumentException("ConnectionString in PersistenceProviderOptions is null");
        }

        ConnectionString = connectionString;

        // A null SchemaName means the default schema is used.
        SchemaName = null;
        WriteToHistory = DefaultWriteToHistory;
        WriteSubProcessToRoot = DefaultWriteSubProcessToRoot;
        GlobalCommandTimeout = DefaultGlobalCommandTimeout;
    }

    /// <summary>
    /// Database connection string
    /// </summary>
    public String ConnectionString { get; set; }

    /// <summary>
    /// The name of the database schema name. If <value>null</value> - default schema name will be used.
    /// </summary>
    public String SchemaName { get; set; }
        
    public bool WriteToHistory { get; set; }

    public bool WriteSubProcessToRoot { get; set; }
        
    public int GlobalCommandTimeout { get; set; }
        
    /// <summary>
    /// Defaults applied by the constructor. Changing them affects only options objects created
    /// afterwards.
    /// </summary>
    public const int DefaultGlobalCommandTimeout = 30;
    public const bool DefaultWriteToHistory = true;
    public const bool DefaultWriteSubProcessToRoot = false;
}
