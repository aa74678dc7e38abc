namespace RenvoVio.Workflow.Core.Executor
{
    // ReSharper disable once UnusedType.Global
    class Fake
    {
        public Fake()
        {
            
        }
    }
}
