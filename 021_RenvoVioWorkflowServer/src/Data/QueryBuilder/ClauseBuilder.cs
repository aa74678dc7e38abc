/*
 * Builds the text of a SQL condition and collects its bound values into a parameter list shared
 * with the caller. And, Or and Group each hand the caller's lambdas a fresh child builder from
 * Clause. Every child shares the same dialect and parameter list, so parameter names stay unique
 * across the whole query. Each child is rendered to a string, empty ones are dropped, and the rest
 * are joined and appended here. Fragments are stored one per line, and ToString turns those line
 * breaks into spaces.
 */
using System.Text;
using Glossary = RenvoVio.WorkflowServer.Data.QueryBuilder.Glossaries.Glossary;

namespace RenvoVio.WorkflowServer.Data.QueryBuilder;

internal class ClauseBuilder<TColumn> where TColumn : Enum
{
    private readonly StringBuilder _sb;
    /// <summary>
    /// Held by reference and passed to every child builder, so all conditions add to one list, and
    /// its Count sets the next parameter name.
    /// </summary>
    private readonly List<Parameter> _parameters;
    private readonly Dialect _dialect;
    private readonly Glossary _glossary;

    private ClauseBuilder(Dialect dialect, List<Parameter> parameters)
    {
        _dialect = dialect; 
        _glossary = Glossary.Create(_dialect);
        _parameters = parameters;
        _sb = new StringBuilder();
    }

    public override string ToString()
    {
        // Flattens the stored lines into one line, for example "Name LIKE @p0" + NewLine becomes
        // "Name LIKE @p0", and trims the trailing space left by the last line break.
        return _sb.ToString().Replace(Environment.NewLine, " ").TrimEnd(' ');
    }

    public static ClauseBuilder<TColumn> Create(Dialect dialect, List<Parameter> parameters) => new(dialect, parameters);

    /// <summary>
    /// Each function gets its own empty child builder, so its output can be tested for emptiness
    /// before joining; two non-empty conditions give "A AND B", and one gives just "A".
    /// </summary>
    public ClauseBuilder<TColumn> And(params Func<ClauseBuilder<TColumn>, ClauseBuilder<TColumn>>[] buildFuncs)
    {
        var list = buildFuncs
            .Select(b => b(Clause).ToString())
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();

        if (list.Count == 0)
        {
            return this; // пропускаем, если все отфильтровано
        }

        Append(string.Join(" AND ", list));
        return this;
    }

    /// <summary>
    /// Builds one child condition per list element; a null or empty list, or elements whose
    /// conditions all render empty, leave this builder unchanged.
    /// </summary>
    public ClauseBuilder<TColumn> And<T>(List<T> list, Func<T, ClauseBuilder<TColumn>, ClauseBuilder<TColumn>> build)
    {
        if (list is null || list.Count == 0)
        {
            return this;
        }

        var items = list
            .Select(item => build(item, Clause).ToString())
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();

        if (items.Count == 0)
        {
            return this;
        }

        Append(string.Join(" AND ", items));
        return this;
    }

    /// <summary>
    /// The joined terms are not wrapped in parentheses, so when mixing with AND, SQL precedence
    /// (AND before OR) applies unless the call sits inside Group.
    /// </summary>
    public ClauseBuilder<TColumn> Or<T>(List<T> list, Func<T, ClauseBuilder<TColumn>, ClauseBuilder<TColumn>> build)
    {
        if (list is null || list.Count == 0)
        {
            return this;
        }

        var items = list
            .Select(item => build(item, Clause).ToString())
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();

        if (items.Count == 0)
        {
            return this;
        }

        Append(string.Join(" OR ", items));
        return this;
    }

    /// <summary>
    /// If the child renders nothing, the overload of Append below also skips the parentheses, so an
    /// empty group never produces "()".
    /// </summary>
    public ClauseBuilder<TColumn> Group(Func<ClauseBuilder<TColumn>, ClauseBuilder<TColumn>> build)
    {
        Append("(", build(Clause), ")");
        return this;
    }

    /// <summary>
    /// A null or empty value adds no condition, so optional filters can be passed in unchecked; for
    /// "abc", Start gives "abc%", End "%abc" and Anywhere "%abc%".
    /// </summary>
    public ClauseBuilder<TColumn> Like(TColumn column, string value, LikePattern pattern = LikePattern.Anywhere)
    {
        if (string.IsNullOrEmpty(value))
            return this;

        var likeValue = pattern switch
        {
            LikePattern.Anywhere => $"%{value}%",
            LikePattern.End => $"%{value}",
            LikePattern.Start => $"{value}%",
            _ => throw new ArgumentOutOfRangeException(nameof(pattern), pattern, "Unknown LikePattern type")
        };

        // The pattern characters go into the bound value, not the SQL text, and the column name is
        // rendered through the dialect's glossary.
        var param = CreateParameter(likeValue);
        Append($"{_glossary.Column(column.ToString())} LIKE {param.GetName(_glossary)}");

        return this;
    }

    /// <summary>
    /// The name comes from the shared list's current size: on an empty list the first parameter is
    /// p0 and the next p1, whichever child builder creates them.
    /// </summary>
    private Parameter CreateParameter(object value)
    {
        var parameter = Parameter.Create($"p{_parameters.Count}", value);
        _parameters.Add(parameter);
        return parameter;
    }

    private void Append(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        _sb.AppendLine(value);
    }

    /// <summary>
    /// The whole fragment is skipped when the child's clause is empty, so prefix and postfix only
    /// ever surround real content.
    /// </summary>
    private void Append(string prefix, ClauseBuilder<TColumn> builder, string postfix = null)
    {
        var clause = builder.ToString();

        if (string.IsNullOrEmpty(clause))
        {
            return;
        }

        if (!string.IsNullOrEmpty(prefix))
        {
            _sb.AppendLine(prefix);
        }

        _sb.AppendLine(clause);

        if (!string.IsNullOrEmpty(postfix))
        {
            _sb.AppendLine(postfix);
        }
    }

    /// <summary>
    /// Creates a new builder on each access, with its own empty text but the same dialect and
    /// parameter list.
    /// </summary>
    private ClauseBuilder<TColumn> Clause => Create(_dialect, _parameters);
}
