namespace RenvoVio.Workflow.Core.Runtime.CodeAutocomplete
{
    /// <summary>
    /// Kind of a node in the completion tree. Root is 0, the node that holds all namespaces.
    /// </summary>
    public enum AutocompleteKind
    {
        Root,
        Namespace,
        Class,
        Struct,
        Const,
        Field,
        Property,
        Method,
        Event,
        Parameter,
        FrameworkVariable
    }
}
