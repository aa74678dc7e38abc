using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core
{
    /// <summary>
    /// Small conversions used across the engine and the plugins. Plugin code reaches them through
    /// "using RenvoVio.Workflow.Core;" or "using static RenvoVio.Workflow.Core.Extensions;".
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// A value that already is a T comes back as it is, and null gives default(T). Anything else
        /// goes through Convert.ChangeType with the current culture, so a number or a date asked for
        /// as a string comes back as its text, and a value with no conversion throws.
        /// </summary>
        public static T CastAs<T>(this object value)
        {
            if (value is T typedValue)
            {
                return typedValue;
            }

            if (value == null)
            {
                return default(T);
            }

            return (T) Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// Gives "true" or "false", the form bool.Parse reads back and the one C# source and the
        /// scheme XML expect.
        /// </summary>
        public static string ToLowerCaseString(this bool value)
        {
            return value.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Like FirstOrDefault for value types, but null instead of default(T) when nothing matches,
        /// so a missing entry can be told apart from a default one.
        /// </summary>
        public static T? FirstOrNull<T>(this IEnumerable<T> source, Func<T, bool> predicate) where T : struct
        {
            foreach (var item in source)
            {
                if (predicate(item))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// True for the scalar types a DynamicParameter keeps as they are: primitives, enums, string,
        /// decimal, DateTime, DateTimeOffset, TimeSpan and Guid. Any other type is turned into a
        /// nested parameter or a list.
        /// </summary>
        public static bool IsSimpleDynamicType(this Type type)
        {
            return type.IsPrimitive
                   || type.IsEnum
                   || type == typeof(string)
                   || type == typeof(decimal)
                   || type == typeof(DateTime)
                   || type == typeof(DateTimeOffset)
                   || type == typeof(TimeSpan)
                   || type == typeof(Guid);
        }
    }
}
