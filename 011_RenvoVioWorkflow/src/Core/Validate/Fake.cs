namespace RenvoVio.Workflow.Core.Validate
{
    // ReSharper disable once UnusedType.Global
    class Fake
    {
        public Fake()
        {
            
        }
    }
}
