namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// What the designer asks suggestions for; with CodeActionParameter the value is the name of
    /// the code action parameter being edited.
    /// </summary>
    public enum SuggestionCategory
    {
        CodeActionParameter
    }
}
