/*
 * Holds two fixed deprecation texts for the Assignment plugin: one for the plugin and its API, and
 * one for host APIs that only that plugin used.
 */
namespace RenvoVio.Workflow.Core
{
    internal static class AssignmentPluginDeprecationMessages
    {
        internal const string Message = "Do not use Assignment Plugin or related API. It will be removed soon.";
        internal const string HostApiMessage = "Do not use this API. It was used only by the deprecated Assignment plugin and will be removed soon.";
    }
}
