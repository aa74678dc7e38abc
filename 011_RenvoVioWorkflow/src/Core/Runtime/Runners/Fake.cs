namespace RenvoVio.Workflow.Core.Runtime.Runners
{
    // ReSharper disable once UnusedType.Global
    class Fake
    {
        public Fake()
        {
            
        }
    }
}
