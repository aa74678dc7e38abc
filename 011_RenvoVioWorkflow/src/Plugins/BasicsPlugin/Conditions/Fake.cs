namespace RenvoVio.Workflow.Plugins.BasicsPlugin.Conditions
{
    // ReSharper disable once UnusedType.Global
    class Fake
    {
        public Fake()
        {
            
        }
    }
}
