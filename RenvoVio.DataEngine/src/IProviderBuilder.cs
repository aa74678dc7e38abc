using System.Data.Common;

namespace RenvoVio.DataEngine;

/// <summary>
/// One database kind: how to connect to it and how its SQL differs (quoting, parameters, paging).
/// </summary>
public interface IProviderBuilder
{
    /// <summary>
    /// "Mssql", "Mysql", "Oracle" or "Postgres"; keys type handlers, metadata and value converters.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// A read-only provider refuses inserts, updates and deletes.
    /// </summary>
    bool ReadOnly { get; }

    DbConnection CreateConnection();

    string QuoteIdentifier(string name);

    /// <summary>
    /// The table name as written in a statement, qualified by the schema when one is given.
    /// </summary>
    string TableName(string? schema, string table);

    string ParameterName(int index);

    /// <summary>
    /// The clause that skips and takes rows; take 0 means no limit. Written after ORDER BY.
    /// </summary>
    string Page(int skip, int take, bool ordered);

    /// <summary>
    /// Escapes the LIKE wildcards of a text with '!', the escape character every LIKE is written with.
    /// </summary>
    string EscapeLike(string text);

    /// <summary>
    /// A value in the form the ADO.NET provider takes it.
    /// </summary>
    object ToDbValue(object value);
}
