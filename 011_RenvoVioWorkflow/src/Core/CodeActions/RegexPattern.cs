/*
 * Builds a regular expression for @Name and @(Name) parameter references with an optional :format
 * suffix by joining named group fragments. Later fragments use .NET conditionals on groups
 * captured earlier, so the join order must stay as it is.
 */
namespace RenvoVio.Workflow.Core.CodeActions
{
    public static class RegexPattern
    {
        public const string Parameter = Groups.FindParameter +
                                        Groups.ParameterName +
                                        Groups.MaybeExistsFormat +
                                        Groups.Format +
                                        Groups.EndWithBracketIfExists;

        public static class Groups
        {
            /// <summary>
            /// After @( a name may contain spaces, so @(Order Total:N2) gives name "Order Total"
            /// and format "N2". Without the bracket a name is only dotted word runs such as
            /// Order.Total.
            /// </summary>
            public const string ParameterName = @"(?<ParameterName>(?(MaybeWithBracket)[\w ]+(\.[\w ]+)*|\w+(\.\w+)*))";
            public const string FindParameter = @"(?<FindParameter>(?<MaybeWithBracket>@\()|(?<WithoutBracket>(?<=[^\w]|^|\\n)@))";
            public const string MaybeWithBracket = @"(?<MaybeWithBracket>@\()";
            public const string EndWithBracketIfExists = @"(?<EndWithBracketIfExists>(?(MaybeWithBracket)\)|))";
            public const string WithoutBracket = @"(?<WithoutBracket>(?<=[^\w]|^|\\n)@)";
            public const string MaybeExistsFormat = @"((?<MaybeExistsFormat>:(?!\s*@))|())";
            public const string Format = @"(?<Format>(?(MaybeExistsFormat)(?(MaybeWithBracket)([^""'()]|(?<=\\)(\(|\)|\""|'))*|[^\(\)\{\}\[\]\s\""']*)|))";
            public const string MaybeWithQuotes = @"(?:((?<MaybeWithSingleQuote>\')|())|((?<MaybeWithDoubleQuote>\"")|()))";
            public const string EndWithQuotesIfExists = @"(?<EndWithQuotesIfExists>(?(MaybeWithDoubleQuote)\""|(?<EndWithQuotesIfExists>(?(MaybeWithSingleQuote)\'|))))";
        }

        /// <summary>
        /// Also matches a reference wrapped in single or double quotes, and the closing quote must
        /// be the same kind as the opening one.
        /// </summary>
        public const string ParameterAndMaybeQuotes = Groups.MaybeWithQuotes + Parameter + Groups.EndWithQuotesIfExists;
    }
}
