using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace RenvoVio.Workflow.MongoDB
{
    /// <summary>
    /// Base of documents that declare only the fields their users need. The other fields of the
    /// stored document (its _id when the class has no Id, the fields the engine or another part
    /// writes) are kept here, so a document read and written back loses none of them.
    /// </summary>
    public abstract class DynamicEntity
    {
        /// <summary>
        /// The fields of the document that the class does not declare; null when there are none.
        /// </summary>
        [BsonExtraElements]
        public BsonDocument ExtraElements { get; set; }
    }
}
