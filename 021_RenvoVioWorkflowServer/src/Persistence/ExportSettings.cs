/*
 * Export options: the inherited form and workflow flags plus grouped sub-options for metadata and
 * users, each group carrying a Value flag beside its finer switches.
 */
namespace RenvoVio.WorkflowServer.Persistence
{
    public class ExportSettings : ConfigurationSettings
    {
        public IncludeMetadataSubSettings IncludeMetadata { get; set; }

        public IncludeUsersSubSettings IncludeUsers { get; set; }

        /// <summary>
        /// Builds settings with every flag shown here set to true, password hashes included with
        /// users; any other base-class options keep their defaults.
        /// </summary>
        public static ExportSettings GetFullLoadExportSettings()
        {
            var exportSettings = new ExportSettings
            {
                IncludeForms = true,
                IncludeWorkflows = true,
                IncludeMetadata =
                        new IncludeMetadataSubSettings{Value = true, IncludeMetadataItems = true, IncludeSettings = true},
                IncludeUsers = new IncludeUsersSubSettings{Value = true, WithPasswordHash = true}
            };
            return exportSettings;
        }
    }

    public class IncludeMetadataSubSettings
    {
        public bool Value { get; set; }

        public bool IncludeMetadataItems { get; set; }

        public bool IncludeSettings { get; set; }
    }

    public class IncludeUsersSubSettings
    {
        public bool Value { get; set; }

        public bool WithPasswordHash { get; set; }
    }
}
