/*
 * In-memory settings source fixed to SingleServerSettings, starting from the object passed to the
 * constructor.
 */
namespace RenvoVio.Workflow.Core.Runtime.Settings
{
    public class InMemorySingleServerSettingsSource : InMemorySettingsSource<SingleServerSettings>, ISingleServerSettingsSource
    {
        public InMemorySingleServerSettingsSource(SingleServerSettings settings) : base(settings)
        {
        }
    }
}
