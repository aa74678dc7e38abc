namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// A user chosen in the designer, referred to by its identity id.
    /// </summary>
    public class UserIdentity
    {
        public string Identity { get; set; }
    }
}
