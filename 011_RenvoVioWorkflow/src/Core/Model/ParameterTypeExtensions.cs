namespace RenvoVio.Workflow.Core.Model
{
    public static class ParameterTypeExtensions
    {
        /// <summary>
        /// Dropdown and MultiSelect both pick from a list of DropdownValues.
        /// </summary>
        public static bool IsDropdown(this ParameterType type)
        {
            return type == ParameterType.Dropdown || type == ParameterType.MultiSelect;
        }
    }
}
