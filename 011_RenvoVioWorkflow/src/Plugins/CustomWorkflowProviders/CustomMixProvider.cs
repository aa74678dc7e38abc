/*
 * Turns a provider's action and condition enums into designer items and checks their definitions.
 * GetCustomActivities builds one ActivityBase for each non-excluded sync action and each
 * non-excluded async action. It reads each entry's value, format, optional template and
 * description from the base provider's dictionaries and passes the provider itself along.
 * GetCustomConditions does the same for async conditions only, yielding FormBase items. Setting
 * Disabled makes both return an empty list, and the extension runs all eight Validate checks with
 * the flag set to true.
 */
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.Activity;

using System.Collections.Generic;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders;

public abstract class CustomMixProvider<EnumActions, EnumActionsAsync, EnumConditions, EnumConditionsAsync> : WorkflowActionAndDesignerParameterFormatProvider<EnumActions, EnumActionsAsync, EnumConditions, EnumConditionsAsync>, ICustomMixProvider
    where EnumActions : struct
    where EnumActionsAsync : struct
    where EnumConditions : struct
    where EnumConditionsAsync : struct
{
    /// <summary>
    /// An overridable on/off switch; while it is true, both builder methods skip every enum and
    /// return an empty list.
    /// </summary>
    public override bool Disabled
    {
        get;
        set;
    }

    /// <summary>
    /// Sync actions come first, then async ones, each group in the order its Get method returns
    /// them.
    /// </summary>
    public virtual List<ActivityBase> GetCustomActivities()
    {
        var result = new List<ActivityBase>();

        if (Disabled)
        {
            return result;
        }


        foreach (var actionEnum in GetActions(NamesSearchType.NotExcluded))
        {
            // Every non-excluded action must have an entry in the action and format dictionaries,
            // or the indexers throw KeyNotFoundException; without a description its name stands in.
            result.Add(ActivityBaseFromAction.Create(actionEnum, Actions[actionEnum], ActionsFormats[actionEnum],
                ActionsDescriptions.GetValueOrDefault(actionEnum, HelperEnum.GetName(actionEnum)), this));
        }

        foreach (var actionEnumAsync in GetActionsAsync(NamesSearchType.NotExcluded))
        {
            ActionsAsyncTemplates.TryGetValue(actionEnumAsync, out string template); //template can not exist

            result.Add(ActivityBaseFromActionAsync.Create(
                actionEnumAsync,
                template,
                ActionsAsync[actionEnumAsync],
                ActionsAsyncFormats[actionEnumAsync],
                ActionsAsyncDescriptions.GetValueOrDefault(actionEnumAsync, HelperEnum.GetName(actionEnumAsync)),
                this)
            );
        }

        return result;
    }

    /// <summary>
    /// Only async conditions get a form here; sync conditions are not turned into items by this
    /// method.
    /// </summary>
    public virtual List<FormBase> GetCustomConditions()
    {
        var result = new List<FormBase>();

        if (Disabled)
        {
            return result;
        }

        foreach (var conditionAsyncEnum in GetConditionsAsync(NamesSearchType.NotExcluded))
        {
            // A missing template leaves template null, which is passed on as is; the condition and
            // format dictionaries must still hold the key, or their indexers throw.
            ConditionsAsyncTemplates.TryGetValue(conditionAsyncEnum, out string template);

            var form = FormBaseFromConditionAsync.Create(
                conditionAsyncEnum,
                template,
                ConditionsAsync[conditionAsyncEnum],
                ConditionsAsyncFormats[conditionAsyncEnum],
                this);

            result.Add(form);
        }

        return result;
    }
}

public static class ICustomMixProviderExtension
{
    public static void ValidateActionsConditionsAndFormats(this ICustomMixProvider provider)
    {
        // Each call overwrites this out list with its own result and none is read here, so nothing
        // from it is kept after the calls.
        List<string> sWrongWorkflowDef;

        provider.ValidateActions(out sWrongWorkflowDef, true);
        provider.ValidateActionsAsync(out sWrongWorkflowDef, true);

        provider.ValidateConditions(out sWrongWorkflowDef, true);
        provider.ValidateConditionsAsync(out sWrongWorkflowDef, true);

        provider.ValidateActionsFormats(out sWrongWorkflowDef, true);
        provider.ValidateActionsAsyncFormats(out sWrongWorkflowDef, true);
        provider.ValidateConditionsFormats(out sWrongWorkflowDef, true);
        provider.ValidateConditionsAsyncFormats(out sWrongWorkflowDef, true);
    }
}
