/*
 * Holds the plugin's configuration: a required forms manager URL plus defaults for the process
 * parameter name, version property name, empty-object form definition and validator.
 */
using System.Runtime.CompilerServices;

namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
    public class FormsPluginSettings
    {
        public required string FormsManagerUrl { get; init; }

        public string FormsProcessParameterName { get; init; } = "FormsPlugin_ProcessForms";

        public string FormVersionPropertyName { get; init; } = "__formVersion";
        
        public string DefaultFormDefinition { get; init; } = "{}";
        
        public IFormValidator FormValidator { get; init; } = new DefaultFormValidator();
    }

}
