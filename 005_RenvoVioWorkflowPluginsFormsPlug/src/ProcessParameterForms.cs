/*
 * Keeps activity-tagged forms in an immutable list that is replaced on each add or cleanup, and
 * filters the list by activity name.
 */
using System.Collections.Immutable;

namespace RenvoVio.Workflow.Plugins.FormsPlugin;

internal class ProcessParameterForms
{
    public ImmutableList<ProcessParameterForm> Forms { get; set; } = ImmutableList<ProcessParameterForm>.Empty;
    
    internal void CleanupForms(string currentActivityName)
    {
        // For example, forms tagged A, B and A with current activity A leave two forms.
        Forms = Forms.RemoveAll(form => form.ActivityName != currentActivityName);
    }

    internal void AddForm(ProcessParameterForm parameterForm)
    {
        Forms = Forms.Add(parameterForm);
    }

    public List<ProcessParameterForm> GetForms(string activityName)
    {
        return Forms.Where(form => form.ActivityName == activityName).ToList();
    }
}
