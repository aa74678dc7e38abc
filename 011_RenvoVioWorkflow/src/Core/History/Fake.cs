namespace RenvoVio.Workflow.Core.History
{
    // ReSharper disable once UnusedType.Global
    class Fake
    {
        public Fake()
        {
            
        }
    }
}
