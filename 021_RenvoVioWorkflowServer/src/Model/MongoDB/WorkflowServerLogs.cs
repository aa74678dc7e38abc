/*
 * Document shape for the WorkflowServerLogs collection, holding one server log entry with its
 * message, template, JSON properties, exception text and runtime id.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;
using RenvoVio.Logging;
using RenvoVio.Workflow.MongoDB;

namespace RenvoVio.WorkflowServer.Model.MongoDB
{
    public class WorkflowServerLogs : DynamicEntity
    {
        public const string CollectionName = "WorkflowServerLogs";

        public Guid Id
        {
            get; set;
        }

        public DateTime Timestamp
        {
            get; set;
        }

        public string Exception
        {
            get; set;
        }

        public string Message
        {
            get; set;
        }

        public string MessageTemplate
        {
            get; set;
        }

        public string PropertiesJson
        {
            get; set;
        }

        /// <summary>
        /// Level is typed with LogLevels, and Timestamp here is a DateTime, unlike the long values
        /// in WorkflowProcessLogs.
        /// </summary>
        public LogLevels Level
        {
            get; set;
        }

        public string RuntimeId
        {
            get; set;
        }
    }
}
