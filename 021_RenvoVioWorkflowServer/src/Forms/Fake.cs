namespace RenvoVio.WorkflowServer.Forms
{
    // ReSharper disable once UnusedType.Global
    class Fake
    {
        public Fake()
        {
            
        }
    }
}
