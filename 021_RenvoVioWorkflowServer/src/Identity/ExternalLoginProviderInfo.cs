/*
 * Name and display label of one external sign-in scheme.
 */
namespace RenvoVio.WorkflowServer.Identity
{
    public class ExternalLoginProviderInfo
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }
    }
}
