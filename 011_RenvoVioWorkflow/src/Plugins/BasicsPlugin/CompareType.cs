namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// How CheckParameter and CheckHTTPRequest compare a value with the given one. Greater and
    /// Less compare the JSON-parsed values; In and NotIn split the given value on the separator.
    /// </summary>
    public enum CompareType
    {
        NotCorrect = 0,
        Equal, NotEqual,
        Contains, StartWith, EndWith, StartAndEndWith,
        NotContains, NotStartWith, NotEndWith, NotStartAndEndWith,
        Greater, Less, GreaterOrEqual, LessOrEqual,
        In, NotIn
    }
}
