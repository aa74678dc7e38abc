using System.Data;
using Dapper;
using RenvoVio.DataEngine.Sql.TypeHandlers;

namespace RenvoVio.DataEngine.Sql;

/// <summary>
/// The values of one statement. Each becomes a parameter of the provider's own kind; a type handler
/// registered for the value's type and this provider writes it, otherwise the provider infers the type.
/// </summary>
public sealed class SqlParameters(IProviderBuilder builder) : SqlMapper.IDynamicParameters
{
    private readonly List<(string Name, object? Value)> _values = [];

    public IReadOnlyList<(string Name, object? Value)> Values => _values;

    /// <summary>
    /// Adds a value and returns its placeholder for the statement text.
    /// </summary>
    public string Add(object? value)
    {
        var placeholder = builder.ParameterName(_values.Count);
        _values.Add((placeholder.Substring(1), value));
        return placeholder;
    }

    void SqlMapper.IDynamicParameters.AddParameters(IDbCommand command, SqlMapper.Identity identity)
    {
        foreach (var (name, value) in _values)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            if (value is null)
            {
                parameter.Value = DBNull.Value;
            }
            else if (!TypeHandlerRegistry.TrySetValue(parameter, value, builder.Name))
            {
                // Enums are stored as their numbers; no provider infers a column type for an enum.
                var plain = value is Enum ? Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())) : value;
                parameter.Value = builder.ToDbValue(plain);
            }

            command.Parameters.Add(parameter);
        }
    }
}
