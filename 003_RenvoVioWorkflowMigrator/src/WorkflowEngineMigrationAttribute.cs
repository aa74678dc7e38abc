using System;

namespace RenvoVio.Workflow.Migrator
{
    /// <summary>
    /// A component that specifies the name of a migration SQL script
    /// </summary>
    public class WorkflowEngineMigrationAttribute : Attribute
    {
        /// <summary>
        /// Creates WorkflowEngineMigrationAttribute
        /// </summary>
        /// <param name="script">SQL script name</param>
        public WorkflowEngineMigrationAttribute(string script)
        {
            // The name is used both as the embedded resource name for lookup and as the
            // migration's listed name.
            Script = script;
        }

        /// <summary>
        /// Gets the name of SQL script
        /// </summary>
        public string Script { get; }
    }
}
