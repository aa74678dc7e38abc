namespace RenvoVio.Workflow.Plugins.Default.IdentityDataProvider
{
    // ReSharper disable once UnusedType.Global
    class Fake
    {
        public Fake()
        {
            
        }
    }
}
