/*
 * Import options: inherited flags plus plain switches for metadata and users.
 */
namespace RenvoVio.WorkflowServer.Persistence
{
    public class ImportSettings : ConfigurationSettings
    {
        public bool IncludeMetadata { get; set; }
        public bool IncludeUsers { get; set; }
    }
}
