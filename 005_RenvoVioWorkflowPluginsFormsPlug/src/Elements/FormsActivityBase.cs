using System;

using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.FormsPlugin.Elements
{
    /// <summary>
    /// Provides base functionality for BPS forms custom activities.
    /// </summary>
    /// <seealso cref="RenvoVio.Workflow.Core.ActivityBase" />
    internal abstract class FormsActivityBase
        : ActivityBase
    {
        /// <inheritdoc />
        protected FormsActivityBase(Func<bool> getDisabled = null) : base(getDisabled)
        {
        }

        /// <inheritdoc />
        public override string PluginName => "FormsPlugin";
    }
}
