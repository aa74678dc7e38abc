namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// One choice of a dropdown parameter in the designer: Name is the text shown, Value the text
    /// stored. The one-argument form uses the same text for both.
    /// </summary>
    public class DropdownValue
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public DropdownValue()
        {
        }

        public DropdownValue(string value) : this(value, value)
        {
        }

        public DropdownValue(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
