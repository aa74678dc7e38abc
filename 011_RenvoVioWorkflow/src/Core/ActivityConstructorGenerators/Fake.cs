namespace RenvoVio.Workflow.Core.ActivityConstructorGenerators
{
    // ReSharper disable once UnusedType.Global
    class Fake
    {
        public Fake()
        {
            
        }
    }
}
