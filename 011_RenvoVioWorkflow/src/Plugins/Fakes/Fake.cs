namespace RenvoVio.Workflow.Plugins.Fakes
{
    // ReSharper disable once UnusedType.Global
    class Fake
    {
        public Fake()
        {
            
        }
    }
}
