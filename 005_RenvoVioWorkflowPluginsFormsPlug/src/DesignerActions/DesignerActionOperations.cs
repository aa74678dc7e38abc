/*
 * Holds constant operation name strings for the forms plugin's designer actions, one per action.
 * Every value is lowercase and begins with formsplugin_, followed by the action name with no
 * separators.
 */
namespace RenvoVio.Workflow.Plugins.FormsPlugin.DesignerActions
{
    internal static class DesignerActionOperations
    {
        public const string GetFormNames = @"formsplugin_getformnames";
        public const string GetFormVersions = @"formsplugin_getformversions";
        public const string CreateNewFormVersion = @"formsplugin_createnewformversion";
        public const string CreateNewFormIfNotExists = @"formsplugin_createnewformifnotexists";
        public const string GetForm = @"formsplugin_getform";
        public const string UpdateForm = @"formsplugin_updateform";
        public const string DeleteFormVersion = @"formsplugin_deleteformversion";
        public const string DeleteForm = @"formsplugin_deleteform";
        public const string GetSettings = @"formsplugin_getsettings";
    }
}
