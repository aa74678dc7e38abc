namespace RenvoVio.Workflow.Plugins.BasicsPlugin.Rules
{
    // ReSharper disable once UnusedType.Global
    class Fake
    {
        public Fake()
        {
            
        }
    }
}
