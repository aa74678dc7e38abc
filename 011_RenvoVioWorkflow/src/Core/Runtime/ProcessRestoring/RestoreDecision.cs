/*
 * Describes how a restored process should continue: a decision type, an optional target activity
 * and parameters to apply, some of them marked for persisting. The constructor is private, so
 * instances come only from the static factories. Parameters are then added through chained calls
 * that return the same instance.
 */
using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime.ProcessRestoring
{
    public class RestoreDecision
    {
        public RestoreDecisionTypes Type { get; }
        
        /// <summary>
        /// Keyed by parameter name. Dictionary.Add throws on a duplicate name, so each name can be
        /// added only once per decision.
        /// </summary>
        public IDictionary<string, object> ProcessParameters { get; } = new Dictionary<string, object>();

        public List<string> Persist { get; } = new List<string>();

        private RestoreDecision(RestoreDecisionTypes type)
        {
            Type = type;
        }

        /// <summary>
        /// Stores the value and also records its name in Persist, which is what separates
        /// persistent parameters from temporary ones.
        /// </summary>
        public RestoreDecision AddPersistentParameter(string name, object value)
        {
            ProcessParameters.Add(name, value);
            Persist.Add(name);
            return this;
        }
        
        public RestoreDecision AddTemporaryParameter(string name, object value)
        {
            ProcessParameters.Add(name, value);
            return this;
        }

        /// <summary>
        /// Set only by RunFromNewActivity and ResumeFromNewActivity. It stays null for the other
        /// decision types.
        /// </summary>
        public ActivityDefinition Activity { get; private set; }

        /// <summary>
        /// Expression-bodied, so each access builds a new instance. Parameters chained onto one
        /// result never leak into the next Default.
        /// </summary>
        public static RestoreDecision Default => new RestoreDecision(RestoreDecisionTypes.Default);

        public static RestoreDecision RunFromNewActivity(ActivityDefinition activityDefinition)
        {
            if (activityDefinition == null) throw new ArgumentNullException(nameof(activityDefinition));
            
            return new RestoreDecision(RestoreDecisionTypes.RunFromNewActivity){Activity = activityDefinition};
        }
        public static RestoreDecision ResumeFromNewActivity(ActivityDefinition activityDefinition)
        {
            if (activityDefinition == null) throw new ArgumentNullException(nameof(activityDefinition));
            
            return new RestoreDecision(RestoreDecisionTypes.ResumeFromNewActivity){Activity = activityDefinition};
        }

        public static RestoreDecision RunFromCurrentActivity => new RestoreDecision(RestoreDecisionTypes.RunFromCurrentActivity);

        public static RestoreDecision ResumeFromCurrentActivity => new RestoreDecision(RestoreDecisionTypes.ResumeFromCurrentActivity);

        public static RestoreDecision Delete => new RestoreDecision(RestoreDecisionTypes.Delete);
    }
}
