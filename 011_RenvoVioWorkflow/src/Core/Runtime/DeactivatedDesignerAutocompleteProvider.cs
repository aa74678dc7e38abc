/*
 * Forwards autocomplete requests to the provider held by a Deactivated wrapper. The wrapper is
 * built from the active provider, the shared EmptyDesignerAutocompleteProvider.Value and the
 * getDisabled callback. The current provider is read through the property on each call instead of
 * being stored, so the call goes to whichever provider the wrapper's Value yields at that moment.
 */
using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Utils;

namespace RenvoVio.Workflow.Core.Runtime
{
    public class DeactivatedDesignerAutocompleteProvider : IDesignerAutocompleteProvider
    {
        private readonly Deactivated<IDesignerAutocompleteProvider> _deactivatedDesignerAutocompleteProvider;

        private IDesignerAutocompleteProvider CurrentDesignerAutocompleteProvider => _deactivatedDesignerAutocompleteProvider.Value;

        public DeactivatedDesignerAutocompleteProvider(IDesignerAutocompleteProvider activatedDesignerAutocompleteProvider, Func<bool> getDisabled)
        {
            _deactivatedDesignerAutocompleteProvider = new Deactivated<IDesignerAutocompleteProvider>(
                activatedDesignerAutocompleteProvider, EmptyDesignerAutocompleteProvider.Value, getDisabled);
        }

        public List<string> GetAutocompleteSuggestions(SuggestionCategory category, string value, string schemeCode)
        {
            return CurrentDesignerAutocompleteProvider.GetAutocompleteSuggestions(category, value, schemeCode);
        }
    }
}
