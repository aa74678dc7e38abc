using System.Collections.Generic;
using RenvoVio.Workflow.MongoDB;

namespace RenvoVio.WorkflowServer.Model.MongoDB
{
    /// <summary>
    /// Scheme settings, kept in the engine's scheme documents and found by their Code.
    /// </summary>
    public class WorkflowSchemeEx : DynamicEntity
    {
        public const string CollectionName = "WorkflowScheme";

        public string Code { get; set; }

        public bool DeleteFinalized { get; set; }

        public bool DontFillIndox { get; set; }

        public bool DontPreExecute { get; set; }


        public List<string> Tags { get; set; }

        public bool AutoStart { get; set; }

        public string DefaultForm { get; set; }
    }
}
