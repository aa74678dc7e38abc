/*
 * Forwards parameter format requests to the provider held by a Deactivated wrapper. The wrapper is
 * built from the active provider, the shared EmptyDesignerParameterFormatProvider.Value and the
 * getDisabled callback. Because the property reads the wrapper's Value on every GetFormat call
 * rather than caching it, the provider that answers is whichever one the wrapper yields at that
 * moment.
 */
using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Utils;

namespace RenvoVio.Workflow.Core.Runtime
{
    public class DeactivatedDesignerParameterFormatProvider : IDesignerParameterFormatProvider
    {
        private readonly Deactivated<IDesignerParameterFormatProvider> _deactivatedDesignerParameterFormatProvider;

        private IDesignerParameterFormatProvider CurrentDesignerParameterFormatProvider => _deactivatedDesignerParameterFormatProvider.Value;

        public DeactivatedDesignerParameterFormatProvider(IDesignerParameterFormatProvider activatedDesignerParameterFormatProvider, Func<bool> getDisabled)
        {
            _deactivatedDesignerParameterFormatProvider = new Deactivated<IDesignerParameterFormatProvider>(
                activatedDesignerParameterFormatProvider, EmptyDesignerParameterFormatProvider.Value, getDisabled);
        }

        public List<CodeActionParameterDefinition> GetFormat(CodeActionType type, string name, string schemeCode)
        {
            return CurrentDesignerParameterFormatProvider.GetFormat(type, name, schemeCode);
        }
    }
}
