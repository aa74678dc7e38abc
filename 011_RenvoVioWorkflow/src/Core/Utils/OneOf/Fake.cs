namespace RenvoVio.Workflow.Core.Utils.OneOf
{
    // ReSharper disable once UnusedType.Global
    class Fake
    {
        public Fake()
        {
            
        }
    }
}
