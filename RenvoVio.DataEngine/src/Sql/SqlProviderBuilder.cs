/*
 * Base of the SQL dialects, holding the shared defaults; a subclass supplies Name and
 * CreateConnection and overrides any virtual part whose syntax differs on its database.
 */
using System.Data.Common;

namespace RenvoVio.DataEngine.Sql;

/// <summary>
/// The dialect parts most databases share: double-quoted names, @ parameters, LIMIT/OFFSET paging.
/// </summary>
public abstract class SqlProviderBuilder(string connectionString, bool readOnly) : IProviderBuilder
{
    protected string ConnectionString { get; } = connectionString;

    public abstract string Name { get; }

    public bool ReadOnly { get; } = readOnly;

    public abstract DbConnection CreateConnection();

    /// <summary>
    /// Embedded quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    public virtual string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    public virtual string TableName(string? schema, string table)
    {
        return string.IsNullOrEmpty(schema)
            ? QuoteIdentifier(table)
            : QuoteIdentifier(schema) + "." + QuoteIdentifier(table);
    }

    public virtual string ParameterName(int index) => "@p" + index;

    public virtual string Page(int skip, int take, bool ordered)
    {
        // skip 20 and take 10 give " LIMIT 10 OFFSET 20"; take 0 leaves out LIMIT, giving " OFFSET
        // 20" alone.
        var page = take > 0 ? " LIMIT " + take : "";
        return skip > 0 ? page + " OFFSET " + skip : page;
    }

    public virtual string EscapeLike(string text)
    {
        // Escaping ! first keeps the ! added before % and _ from being doubled again: 50%_a
        // becomes 50!%!_a.
        return text.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_");
    }

    public virtual object ToDbValue(object value) => value;
}
