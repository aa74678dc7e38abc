/*
 * Extends the process model builder with two steps for forms. CreateShowFormActivity creates a
 * named activity and stores the form settings as annotations on it, with the custom type
 * annotation set to "FormsPlugin.ShowForm". AddShowFormAction appends a "FormsPlugin.ShowForm"
 * implementation to an activity and passes the whole settings object as its action parameter.
 */
using System.Collections.Immutable;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Model.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Utils;
using RenvoVio.Workflow.Plugins.FormsPlugin.Elements;
using RenvoVio.Workflow.Plugins.FormsPlugin.DesignerActions;
using RenvoVio.Workflow.Plugins.FormsPlugin.Providers;

using System.Text.Json.Serialization;

namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
    public static class BuilderExtensions
    {
        public static IActivityBuilder CreateShowFormActivity(this IProcessDefinitionBuilder processDefinitionBuilder, string name, FormSettings formSettings)
        {
            var activityBuilder = processDefinitionBuilder.CreateActivity(name).CreateOrUpdateAnnotation(FormBase.CustomTypeAnnotationName, "FormsPlugin.ShowForm")
                .CreateOrUpdateAnnotation("FormName", formSettings.FormName)
                .CreateOrUpdateAnnotation("AssociatedCommands", formSettings.AssociatedCommands)
                .CreateOrUpdateAnnotation("InParameterName", formSettings.InParameterName)
                .CreateOrUpdateAnnotation("OutParameterName", formSettings.OutParameterName)
                .CreateOrUpdateAnnotation("DraftParameterName", formSettings.DraftParameterName);


            // FormVersion gets an annotation only when it has a value; with a null version the
            // activity has no FormVersion annotation at all.
            if (formSettings.FormVersion != null)
            {
                // The result is assigned back so the returned builder is the one the last call
                // gave.
                activityBuilder = activityBuilder.CreateOrUpdateAnnotation("FormVersion", formSettings.FormVersion);
            }

            return activityBuilder;
        }

        public static IActivityBuilder AddShowFormAction(this IActivityBuilder activityBuilder, FormSettings formSettings)
        {
            return activityBuilder.CreateImplementationAtEnd("FormsPlugin.ShowForm").ActionParameter(formSettings);
        }
    }
}
