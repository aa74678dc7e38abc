namespace RenvoVio.WorkflowServer.Model
{
    /// <summary>
    /// A scheme's server-side options as the admin panel lists them. Tags is the stored
    /// comma-separated text.
    /// </summary>
    public class WorkflowScheme
    {
        public string Code { get; set; }

        public string Tags { get; set; }

        public bool AutoStart { get; set; }

        public string DefaultForm { get; set; }

        public bool DeleteFinalized { get; set; }

        public bool DontFillIndox { get; set; }

        public bool DontPreExecute { get; set; }
    }
}
