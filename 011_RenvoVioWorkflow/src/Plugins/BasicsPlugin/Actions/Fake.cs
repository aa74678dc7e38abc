namespace RenvoVio.Workflow.Plugins.BasicsPlugin.Actions
{
    // ReSharper disable once UnusedType.Global
    class Fake
    {
        public Fake()
        {
            
        }
    }
}
