using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;

namespace RenvoVio.Workflow.Core.Persistence
{
    /// <summary>
    /// A process scheme as it is stored: the scheme in its medium (e.g. XML) with the data kept
    /// beside it. A subprocess scheme points at the top-level scheme it was cut from through
    /// RootSchemeId and RootSchemeCode.
    /// </summary>
    /// <typeparam name="TSchemeMedium">Type of the stored scheme</typeparam>
    public class SchemeDefinition<TSchemeMedium> where TSchemeMedium : class
    {
        /// <summary>
        /// The id of this version of the scheme.
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// The id of the top-level scheme; null for a top-level scheme.
        /// </summary>
        public Guid? RootSchemeId { get; }

        public string SchemeCode { get; }

        /// <summary>
        /// The code of the top-level scheme; null for a top-level scheme.
        /// </summary>
        public string RootSchemeCode { get; }

        public TSchemeMedium Scheme { get; }

        /// <summary>
        /// An obsolete scheme is replaced by a new version the next time a process is updated.
        /// </summary>
        public bool IsObsolete { get; }

        /// <summary>
        /// The activities a subprocess may be set to; null when not restricted.
        /// </summary>
        public List<string> AllowedActivities { get; }

        /// <summary>
        /// The name of the transition that starts the subprocess; null for a top-level scheme.
        /// </summary>
        public string StartingTransition { get; }

        public string TenantId { get; }

        public SchemeDefinition(Guid id, Guid? rootSchemeId, string schemeCode, string rootSchemeCode, TSchemeMedium scheme,
            bool isObsolete, List<string> allowedActivities, string startingTransition, string tenantId)
        {
            Id = id;
            RootSchemeId = rootSchemeId;
            SchemeCode = schemeCode;
            RootSchemeCode = rootSchemeCode;
            Scheme = scheme;
            IsObsolete = isObsolete;
            AllowedActivities = allowedActivities;
            StartingTransition = startingTransition;
            TenantId = tenantId;
        }

        /// <summary>
        /// Takes the identity and the subprocess data from the process definition and serializes it
        /// into the scheme medium with the parser.
        /// </summary>
        public SchemeDefinition(ProcessDefinition processDefinition, IWorkflowParser<TSchemeMedium> parser, string tenantId)
            : this(
                (processDefinition ?? throw new ArgumentNullException(nameof(processDefinition))).Id,
                processDefinition.RootSchemeId,
                processDefinition.Name,
                processDefinition.RootSchemeCode,
                (parser ?? throw new ArgumentNullException(nameof(parser))).SerializeToSchemeMedium(processDefinition),
                processDefinition.IsObsolete,
                processDefinition.AllowedActivities,
                processDefinition.StartingTransition,
                tenantId)
        {
        }
    }
}
