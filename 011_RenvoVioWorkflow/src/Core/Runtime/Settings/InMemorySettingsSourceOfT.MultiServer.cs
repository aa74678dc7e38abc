/*
 * In-memory settings source fixed to MultiServerSettings, starting from the object passed to the
 * constructor.
 */
namespace RenvoVio.Workflow.Core.Runtime.Settings
{
    public class InMemoryMultiServerSettingsSource : InMemorySettingsSource<MultiServerSettings>, IMultiServerSettingsSource
    {
        public InMemoryMultiServerSettingsSource(MultiServerSettings settings) : base(settings)
        {
        }
    }
}
