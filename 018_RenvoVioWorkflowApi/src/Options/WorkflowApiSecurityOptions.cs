/*
 * Security settings: a switch to turn security off, and a scheme name.
 */
using Newtonsoft.Json;

namespace RenvoVio.Workflow.Api.Options
{
    public record WorkflowApiSecurityOptions
    {
        public bool DisableSecurity { get; set; }
        public string SecurityScheme { get; set; } = null!;
    }
}
