/*
 * Carries a form name and a read-only flag for showing it.
 */
namespace RenvoVio.WorkflowServer.Forms
{
    public class ShowFormParameter
    {
        public string Form;
        public bool ReadOnly;
    }
}
