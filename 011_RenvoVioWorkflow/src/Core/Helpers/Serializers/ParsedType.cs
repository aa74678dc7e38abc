using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using RenvoVio.Workflow.Core.Fault;

namespace RenvoVio.Workflow.Core.Helpers.Serializers
{
    /// <summary>
    /// A type name in the engine's readable syntax, as schemes and JSON store it: a name, optional
    /// generic arguments in angle brackets and optional array ("[]", "[,]") and nullable ("?")
    /// suffixes, e.g. "String", "Int32?", "List&lt;Guid&gt;", "Dictionary&lt;String, Object&gt;",
    /// "MyCompany.Orders.Order[]". Types of the System and System.Collections.Generic namespaces
    /// are written by their short names, every other type by its full name.
    /// </summary>
    public sealed class ParsedType
    {
        /// <summary>
        /// Namespaces whose types may be named without the namespace.
        /// </summary>
        private static readonly string[] ShortNameNamespaces = { "System", "System.Collections.Generic" };

        private static readonly Dictionary<string, Type> Aliases = new Dictionary<string, Type>(StringComparer.Ordinal)
        {
            { "bool", typeof(bool) },
            { "byte", typeof(byte) },
            { "sbyte", typeof(sbyte) },
            { "char", typeof(char) },
            { "decimal", typeof(decimal) },
            { "double", typeof(double) },
            { "float", typeof(float) },
            { "int", typeof(int) },
            { "uint", typeof(uint) },
            { "long", typeof(long) },
            { "ulong", typeof(ulong) },
            { "short", typeof(short) },
            { "ushort", typeof(ushort) },
            { "object", typeof(object) },
            { "string", typeof(string) }
        };

        /// <summary>
        /// Only resolved names are kept, so a name that resolves after its assembly is loaded is
        /// found on a later call.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Type> ResolvedNames = new ConcurrentDictionary<string, Type>(StringComparer.Ordinal);

        /// <summary>
        /// Marks a nullable suffix in the list of suffixes; any other entry is an array rank.
        /// </summary>
        private const int NullableSuffix = 0;

        private readonly string _name;
        private readonly List<ParsedType> _genericArguments;
        private readonly List<int> _suffixes;

        private ParsedType(string name, List<ParsedType> genericArguments, List<int> suffixes)
        {
            _name = name;
            _genericArguments = genericArguments;
            _suffixes = suffixes;
        }

        /// <summary>
        /// Parses the text. Throws TypeParsingException when the text does not follow the syntax;
        /// whether the named types exist is checked by ConvertToType.
        /// </summary>
        public static ParsedType Parse(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                throw new TypeParsingException("The type name is empty.");
            }

            var position = 0;
            var result = ParseType(typeName, ref position);
            SkipWhitespace(typeName, ref position);

            if (position != typeName.Length)
            {
                throw new TypeParsingException($"Unexpected character '{typeName[position]}' at position {position} in the type name '{typeName}'.");
            }

            return result;
        }

        /// <summary>
        /// Returns the type, or null when a name in it does not match a type of a loaded assembly.
        /// </summary>
        public Type ConvertToType()
        {
            var arity = _genericArguments.Count;
            var type = ResolveName(arity > 0 ? $"{_name}`{arity}" : _name, arity == 0);

            if (type == null)
            {
                return null;
            }

            if (arity > 0)
            {
                if (!type.IsGenericTypeDefinition)
                {
                    return null;
                }

                var arguments = new Type[arity];
                for (var i = 0; i < arity; i++)
                {
                    arguments[i] = _genericArguments[i].ConvertToType();
                    if (arguments[i] == null)
                    {
                        return null;
                    }
                }

                try
                {
                    type = type.MakeGenericType(arguments);
                }
                catch (ArgumentException)
                {
                    // The arguments violate a constraint of the generic type.
                    return null;
                }
            }

            foreach (var suffix in _suffixes)
            {
                if (suffix == NullableSuffix)
                {
                    // "?" on a reference type changes nothing, as in C#.
                    if (type.IsValueType && Nullable.GetUnderlyingType(type) == null)
                    {
                        type = typeof(Nullable<>).MakeGenericType(type);
                    }
                }
                else
                {
                    type = suffix == 1 ? type.MakeArrayType() : type.MakeArrayType(suffix);
                }
            }

            return type;
        }

        /// <summary>
        /// The readable name of the type, which Parse and ConvertToType turn back into the same
        /// type. Null gives null.
        /// </summary>
        public static string GetFriendlyName(Type type)
        {
            if (type == null)
            {
                return null;
            }

            var sb = new StringBuilder();
            AppendFriendlyName(sb, type);
            return sb.ToString();
        }

        private static void AppendFriendlyName(StringBuilder sb, Type type)
        {
            if (type.IsGenericParameter)
            {
                sb.Append(type.Name);
                return;
            }

            var underlyingType = Nullable.GetUnderlyingType(type);
            if (underlyingType != null)
            {
                AppendFriendlyName(sb, underlyingType);
                sb.Append('?');
                return;
            }

            if (type.IsArray)
            {
                AppendFriendlyName(sb, type.GetElementType());
                sb.Append('[').Append(',', type.GetArrayRank() - 1).Append(']');
                return;
            }

            var definition = type.IsGenericType ? type.GetGenericTypeDefinition() : type;
            // The CLR name keeps the generic arity ("List`1"), as the lookup needs it.
            var nestedName = GetNestedName(definition);
            var arity = type.IsGenericType ? type.GetGenericArguments().Length : 0;

            // The short name is used only when it leads back to this very type.
            if (ShortNameNamespaces.Contains(definition.Namespace) && ResolveShortName(nestedName) == definition)
            {
                sb.Append(StripArity(nestedName));
            }
            else
            {
                if (!string.IsNullOrEmpty(definition.Namespace))
                {
                    sb.Append(definition.Namespace).Append('.');
                }

                sb.Append(StripArity(nestedName));
            }

            if (arity > 0)
            {
                sb.Append('<');
                var arguments = type.GetGenericArguments();
                for (var i = 0; i < arguments.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(", ");
                    }

                    AppendFriendlyName(sb, arguments[i]);
                }

                sb.Append('>');
            }
        }

        /// <summary>
        /// "Outer+Inner" for nested types, the plain name otherwise; generic arities are kept.
        /// </summary>
        private static string GetNestedName(Type type)
        {
            return type.IsNested && type.DeclaringType != null
                ? GetNestedName(type.DeclaringType) + "+" + type.Name
                : type.Name;
        }

        private static string StripArity(string name)
        {
            var parts = name.Split('+');
            for (var i = 0; i < parts.Length; i++)
            {
                var index = parts[i].IndexOf('`');
                if (index >= 0)
                {
                    parts[i] = parts[i].Substring(0, index);
                }
            }

            return string.Join("+", parts);
        }

        #region Parsing

        private static ParsedType ParseType(string text, ref int position)
        {
            SkipWhitespace(text, ref position);

            var start = position;
            while (position < text.Length && IsNameCharacter(text[position]))
            {
                position++;
            }

            if (position == start)
            {
                throw new TypeParsingException(position < text.Length
                    ? $"A type name was expected at position {position} in '{text}', but '{text[position]}' was found."
                    : $"A type name was expected at the end of '{text}'.");
            }

            var name = text.Substring(start, position - start);
            if (name.StartsWith(".", StringComparison.Ordinal) || name.EndsWith(".", StringComparison.Ordinal) ||
                name.EndsWith("+", StringComparison.Ordinal) || name.Contains(".."))
            {
                throw new TypeParsingException($"The type name '{name}' in '{text}' is malformed.");
            }

            var genericArguments = new List<ParsedType>();
            SkipWhitespace(text, ref position);

            if (position < text.Length && text[position] == '<')
            {
                position++;
                while (true)
                {
                    genericArguments.Add(ParseType(text, ref position));
                    SkipWhitespace(text, ref position);

                    if (position >= text.Length)
                    {
                        throw new TypeParsingException($"The generic argument list of '{name}' in '{text}' is not closed.");
                    }

                    if (text[position] == ',')
                    {
                        position++;
                        continue;
                    }

                    if (text[position] == '>')
                    {
                        position++;
                        break;
                    }

                    throw new TypeParsingException($"Unexpected character '{text[position]}' at position {position} in the type name '{text}'.");
                }
            }

            // A CLR arity written by hand ("List`1<String>") must agree with the arguments.
            var arityIndex = name.LastIndexOf('`');
            if (arityIndex >= 0 && arityIndex > name.LastIndexOf('+'))
            {
                if (!int.TryParse(name.Substring(arityIndex + 1), out var arity) || arity != genericArguments.Count)
                {
                    throw new TypeParsingException($"The generic arity of '{name}' in '{text}' does not match its arguments.");
                }

                name = name.Substring(0, arityIndex);
            }

            var suffixes = new List<int>();
            while (true)
            {
                SkipWhitespace(text, ref position);
                if (position >= text.Length)
                {
                    break;
                }

                if (text[position] == '?')
                {
                    position++;
                    suffixes.Add(NullableSuffix);
                    continue;
                }

                if (text[position] == '[')
                {
                    position++;
                    var rank = 1;
                    SkipWhitespace(text, ref position);
                    while (position < text.Length && text[position] == ',')
                    {
                        rank++;
                        position++;
                        SkipWhitespace(text, ref position);
                    }

                    if (position >= text.Length || text[position] != ']')
                    {
                        throw new TypeParsingException($"The array brackets in '{text}' are not closed.");
                    }

                    position++;
                    suffixes.Add(rank);
                    continue;
                }

                break;
            }

            return new ParsedType(name, genericArguments, suffixes);
        }

        private static bool IsNameCharacter(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '+' || c == '`';
        }

        private static void SkipWhitespace(string text, ref int position)
        {
            while (position < text.Length && char.IsWhiteSpace(text[position]))
            {
                position++;
            }
        }

        #endregion

        #region Name resolution

        /// <summary>
        /// Looks the name up as a C# alias, a full name, a short name of the System namespaces, a
        /// full name in any loaded assembly and last as a name without namespace that only one
        /// public type of the loaded assemblies has.
        /// </summary>
        private static Type ResolveName(string key, bool allowAlias)
        {
            if (allowAlias && Aliases.TryGetValue(key, out var aliasType))
            {
                return aliasType;
            }

            if (ResolvedNames.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var type = ResolveShortName(key) ?? FindInLoadedAssemblies(key);
            if (type != null)
            {
                ResolvedNames.TryAdd(key, type);
            }

            return type;
        }

        private static Type ResolveShortName(string key)
        {
            var type = GetTypeOrNull(key);
            if (type != null || key.Contains('.'))
            {
                return type;
            }

            foreach (var ns in ShortNameNamespaces)
            {
                type = GetTypeOrNull(ns + "." + key);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        private static Type FindInLoadedAssemblies(string key)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                try
                {
                    var type = assembly.GetType(key, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
                catch (Exception)
                {
                    // An assembly that cannot be inspected cannot hold the type.
                }
            }

            if (key.Contains('.'))
            {
                return null;
            }

            // The namespace may be left out when the name is unique among the public types.
            var candidates = new List<Type>();
            foreach (var assembly in assemblies.Where(a => !a.IsDynamic))
            {
                Type[] types;
                try
                {
                    types = assembly.GetExportedTypes();
                }
                catch (Exception)
                {
                    continue;
                }

                candidates.AddRange(types.Where(t => string.Equals(GetNestedName(t), key, StringComparison.Ordinal)));
            }

            return candidates.Count == 1 ? candidates[0] : null;
        }

        private static Type GetTypeOrNull(string name)
        {
            try
            {
                return Type.GetType(name, false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion
    }
}
