namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// One input parameter of a command offered to a user. IsPersistent decides whether the value
    /// is stored with the process or only passed to the execution of the command.
    /// </summary>
    public class CommandParameter
    {
        public string ParameterName { get; set; }

        public string LocalizedName { get; set; }

        public string TypeName { get; set; }

        public bool IsRequired { get; set; }

        public bool IsPersistent { get; set; }

        public object DefaultValue { get; set; }

        public object Value { get; set; }
    }
}
