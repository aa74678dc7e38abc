/*
 * Translate walks a predicate body recursively. AndAlso, OrElse and Not become And, Or and Not
 * nodes, and the six comparison operators go to TranslateComparison. There each side passes
 * through TranslateOperand, which either names an entity property or evaluates the side into a
 * constant. GetPropertyName applies the same convert-stripping rule to UpdateConstructor.Set
 * selectors. Any other shape throws NotSupportedException when Where is called, so an
 * untranslatable predicate fails before any SQL runs.
 */
using System.Linq.Expressions;
using System.Reflection;
using RenvoVio.DataEngine.Queries.Filters;

namespace RenvoVio.DataEngine.Queries;

/// <summary>
/// Turns a predicate over an entity into a filter tree: members of the entity parameter become
/// properties, everything else (captured locals, constants, members of other objects) is evaluated
/// once and becomes a constant. Comparing with a null value gives IS NULL / IS NOT NULL.
/// </summary>
internal static class ExpressionTranslator
{
    public static IFilter Translate(LambdaExpression predicate)
    {
        // Only Parameters[0] is taken as the entity, since a Predicate lambda has exactly one
        // parameter.
        return Translate(predicate.Body, predicate.Parameters[0]);
    }

    /// <summary>
    /// The property a selector such as e => e.Name names.
    /// </summary>
    public static string GetPropertyName(LambdaExpression selector)
    {
        // Stripping Convert lets a boxing selector such as e => (object)e.Id still name Id. A
        // nested member such as e => e.Parent.Name has e.Parent as its target, not the parameter,
        // so it throws.
        return StripConvert(selector.Body) is MemberExpression { Member: PropertyInfo property } member && member.Expression == selector.Parameters[0]
            ? property.Name
            : throw new NotSupportedException($"'{selector}' does not select a property of the entity.");
    }

    private static IFilter Translate(Expression expression, ParameterExpression entity)
    {
        switch (expression.NodeType)
        {
            case ExpressionType.AndAlso:
            case ExpressionType.OrElse:
            {
                // Both sides translate recursively, and a && b && c nests as And(And(a, b), c)
                // because C# groups && from the left.
                var binary = (BinaryExpression)expression;
                var left = Translate(binary.Left, entity);
                var right = Translate(binary.Right, entity);
                return expression.NodeType == ExpressionType.AndAlso ? new AndFilter(left, right) : new OrFilter(left, right);
            }
            case ExpressionType.Not:
                // The bare-bool rule below turns !t.Ignore into NOT (Ignore = true).
                return new NotFilter(Translate(((UnaryExpression)expression).Operand, entity));
            case ExpressionType.Equal:
            case ExpressionType.NotEqual:
            case ExpressionType.GreaterThan:
            case ExpressionType.GreaterThanOrEqual:
            case ExpressionType.LessThan:
            case ExpressionType.LessThanOrEqual:
                return TranslateComparison((BinaryExpression)expression, entity);
        }

        // A bare bool property, e.g. t => t.Ignore.
        if (expression.Type == typeof(bool) && IsEntityMember(expression, entity))
            return new EqualFilter(TranslateOperand(expression, entity), new ConstantFilter(true));

        // A method call such as e.Name.StartsWith(x) is neither a member nor a handled node type,
        // so it ends here.
        throw new NotSupportedException($"'{expression}' cannot be translated to SQL.");
    }

    private static IFilter TranslateComparison(BinaryExpression binary, ParameterExpression entity)
    {
        // The sides are translated independently. Two constants or two properties also pass, e.g.
        // e.A == e.B gives A = B.
        var left = TranslateOperand(binary.Left, entity);
        var right = TranslateOperand(binary.Right, entity);
        var nodeType = binary.NodeType;

        // The property is written first, so "value > e.X" becomes "X < value".
        if (left is ConstantFilter && right is PropertyFilter)
        {
            (left, right) = (right, left);
            // Only the order operators are mirrored. For 5 < e.Age the sides swap and LessThan
            // becomes GreaterThan, giving Age > 5. Equal and NotEqual keep their node type.
            nodeType = nodeType switch
            {
                ExpressionType.GreaterThan => ExpressionType.LessThan,
                ExpressionType.GreaterThanOrEqual => ExpressionType.LessThanOrEqual,
                ExpressionType.LessThan => ExpressionType.GreaterThan,
                ExpressionType.LessThanOrEqual => ExpressionType.GreaterThanOrEqual,
                _ => nodeType
            };
        }

        // This check comes after the swap, so null == e.X also yields IS NULL.
        var rightIsNull = right is ConstantFilter { Value: null };
        // Translate sends only the six comparison types here, so the default arm is
        // LessThanOrEqual.
        return nodeType switch
        {
            ExpressionType.Equal => rightIsNull ? new IsNullFilter(left) : new EqualFilter(left, right),
            ExpressionType.NotEqual => rightIsNull ? new IsNotNullFilter(left) : new NotEqualFilter(left, right),
            ExpressionType.GreaterThan => new GreaterFilter(left, right),
            ExpressionType.GreaterThanOrEqual => new GreaterEqualFilter(left, right),
            ExpressionType.LessThan => new LessFilter(left, right),
            _ => new LessEqualFilter(left, right)
        };
    }

    private static IFilter TranslateOperand(Expression expression, ParameterExpression entity)
    {
        // An enum property compared as Convert(e.Status, Int32) == 2, or a nullable compared with
        // a converted constant, still resolves to the property once Convert is stripped.
        var stripped = StripConvert(expression);
        if (stripped is MemberExpression { Member: PropertyInfo property } member && member.Expression == entity)
            return new PropertyFilter(property.Name);

        // A side that uses the entity in any other way, e.g. e.Name.Length or e.A + 1, cannot be
        // evaluated ahead of time and is refused.
        if (ContainsParameter(expression, entity))
            throw new NotSupportedException($"'{expression}' cannot be translated to SQL.");

        // The value is fixed now, when Where runs. A captured local changed afterwards does not
        // alter the stored condition.
        return new ConstantFilter(Evaluate(expression));
    }

    private static bool IsEntityMember(Expression expression, ParameterExpression entity)
    {
        return StripConvert(expression) is MemberExpression member && member.Expression == entity;
    }

    private static Expression StripConvert(Expression expression)
    {
        // The loop handles nested conversions, e.g. a widening followed by a boxing conversion.
        while (expression.NodeType is ExpressionType.Convert or ExpressionType.ConvertChecked)
            expression = ((UnaryExpression)expression).Operand;

        return expression;
    }

    /// <summary>
    /// Constants and chains of field or property reads (the usual captured locals) are read by
    /// reflection; anything else is compiled and run.
    /// </summary>
    private static object? Evaluate(Expression expression)
    {
        switch (expression)
        {
            case ConstantExpression constant:
                return constant.Value;
            // A captured local is a field read on a closure constant, so the target recurses to
            // that constant and the field is read by reflection. A static member has no Expression
            // and is read with a null target.
            case MemberExpression member when member.Expression is null || member.Expression is ConstantExpression or MemberExpression:
            {
                var target = member.Expression is null ? null : Evaluate(member.Expression);
                return member.Member switch
                {
                    FieldInfo field => field.GetValue(target),
                    PropertyInfo property => property.GetValue(target),
                    _ => Compile(expression)
                };
            }
            default:
                // Method calls, arithmetic, array creation and any other node are compiled into a
                // parameterless lambda and invoked once.
                return Compile(expression);
        }
    }

    private static object? Compile(Expression expression)
    {
        // Converting to object boxes value types, so a single Func<object?> delegate type fits
        // every expression.
        return Expression.Lambda<Func<object?>>(Expression.Convert(expression, typeof(object))).Compile()();
    }

    private static bool ContainsParameter(Expression expression, ParameterExpression entity)
    {
        // The whole subtree is visited, and Found stays true once any reference to the entity
        // parameter is seen.
        var finder = new ParameterFinder(entity);
        finder.Visit(expression);
        return finder.Found;
    }

    private sealed class ParameterFinder(ParameterExpression parameter) : ExpressionVisitor
    {
        public bool Found { get; private set; }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            Found |= node == parameter;
            return node;
        }
    }
}
