namespace RenvoVio.Workflow.Plugins.Activity.Helper
{
    // ReSharper disable once UnusedType.Global
    class Fake
    {
        public Fake()
        {
            
        }
    }
}
