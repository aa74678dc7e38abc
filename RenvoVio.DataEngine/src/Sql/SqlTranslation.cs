using RenvoVio.DataEngine.Metadata;

namespace RenvoVio.DataEngine.Sql;

/// <summary>
/// What a filter needs to write itself as SQL: the entity's columns, the dialect, and the
/// statement's parameters, so every value goes in as a parameter and never into the text.
/// </summary>
public sealed class SqlTranslation(IProviderBuilder builder, EntityMetadata metadata, SqlParameters parameters)
{
    public IProviderBuilder Builder { get; } = builder;

    public EntityMetadata Metadata { get; } = metadata;

    public SqlParameters Parameters { get; } = parameters;

    public string Column(string property) => Builder.QuoteIdentifier(Metadata.GetColumn(property).Name);

    public string Parameter(object? value) => Parameters.Add(value);
}
