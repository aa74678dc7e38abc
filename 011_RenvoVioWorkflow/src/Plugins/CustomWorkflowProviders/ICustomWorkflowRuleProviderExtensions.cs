/*
 * Runs the provider's sync and async rule checks in that order, passing true and discarding the
 * list each call writes to its out argument.
 */
using System.Collections.Generic;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders;

public static class ICustomWorkflowRuleProviderExtensions
{
    public static void ValidateRules(this ICustomWorkflowRuleProvider provider)
    {
        List<string> sWrongWorkflowDef;

        provider.ValidateRules(out sWrongWorkflowDef, true);
        provider.ValidateRulesAsync(out sWrongWorkflowDef, true);
    }
}
