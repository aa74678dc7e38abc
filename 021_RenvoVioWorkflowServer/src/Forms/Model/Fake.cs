namespace RenvoVio.WorkflowServer.Forms.Model
{
    // ReSharper disable once UnusedType.Global
    class Fake
    {
        public Fake()
        {
            
        }
    }
}
