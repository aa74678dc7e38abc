using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;
using RenvoVio.Workflow.MongoDB;

namespace RenvoVio.WorkflowServer.Model.MongoDB
{
    /// <summary>
    /// Scheme settings. Code is left out of the stored document by BsonIgnore and must be set by
    /// the caller.
    /// </summary>
    public class WorkflowSchemeEx : DynamicEntity
    {
        public const string CollectionName = "WorkflowScheme";

        [BsonIgnore]
        public string Code { get; set; }

        public bool DeleteFinalized { get; set; }

        public bool DontFillIndox { get; set; }

        public bool DontPreExecute { get; set; }


        public List<string> Tags { get; set; }

        public bool AutoStart { get; set; }

        public string DefaultForm { get; set; }
    }
}
