/*
 * Input kinds for a parameter value, such as text, dates, JSON and custom.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum ParameterType
    {
        Text,
        Number,
        Checkbox,
        Dropdown,
        MultiSelect,
        DateTime,
        Date,
        Time,
        Json,
        TextArea,
        Error,
        Custom
    }
}
