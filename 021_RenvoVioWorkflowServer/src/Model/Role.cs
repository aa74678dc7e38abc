/*
 * A role with an identifier and a name.
 */
namespace RenvoVio.WorkflowServer.Model
{
    public class Role
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
