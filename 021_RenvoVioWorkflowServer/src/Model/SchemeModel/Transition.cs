/*
 * Builds a server-side copy of a workflow transition from a core TransitionDefinition. Type-like
 * fields become strings via ToString, and nested parts (activities, trigger, conditions,
 * annotations, restrictions) go through their own Create factories. Create is the entry point, and
 * the result is a plain set of settable properties. Equality compares every property, with the
 * three lists compared element by element in order. GetHashCode feeds the same properties in the
 * same order, so equal transitions hash alike.
 */
using RenvoVio.Workflow.Core.Model;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.WorkflowServer.Model.SchemeModel
{
    public class Transition
    {
        /// <summary>
        /// Scalars are copied directly, while From and To are converted only when present, so a
        /// transition without a source or target keeps null there. Trigger is converted with no
        /// null check, so td.Trigger must be non-null because Trigger.Create reads its Type. The
        /// three collections are filled after the initializer by appending to the empty lists the
        /// property initializers already created.
        /// </summary>
        public static Transition Create(TransitionDefinition td)
        {
            var t = new Transition
            {
                Name = td.Name,
                From = td.From != null ? Activity.Create(td.From) : null,
                To = td.To != null ? Activity.Create(td.To) : null,
                Classifier = td.Classifier.ToString(),
                Trigger = Trigger.Create(td.Trigger),
                AllowConcatenationType = td.AllowConcatenationType.ToString(),
                RestrictConcatenationType = td.RestrictConcatenationType.ToString(),
                ConditionsConcatenationType = td.ConditionsConcatenationType.ToString(),
                IsFork = td.IsFork,
                MergeViaSetState = td.MergeViaSetState,
                DisableParentStateControl = td.DisableParentStateControl,

                SubprocessId = td.SubprocessId,
                SubprocessName = td.SubprocessName,                
                SubprocessStartupType = td.SubprocessStartupType.ToString(),
                SubprocessInOutDefinition = td.SubprocessInOutDefinition.ToString(),
                SubprocessStartupParameterCopyStrategy = td.SubprocessStartupParameterCopyStrategy.ToString(),
                SubprocessFinalizeParameterMergeStrategy = td.SubprocessFinalizeParameterMergeStrategy.ToString(),
                SubprocessSpecifiedParameters = td.SubprocessSpecifiedParameters,
                UserComment = td.UserComment
            };

            // Appending keeps the definition's enumeration order, which matters because Equals and
            // GetHashCode treat these lists as ordered sequences.
            t.Conditions.AddRange(
                td.Conditions.Select(cd => Condition.Create(cd))
            );

            t.Annotations.AddRange(
                td.Annotations.Select(a => Annotation.Create(a))
            );

            t.Restrictions.AddRange(
                td.Restrictions.Select(rd => Restriction.Create(rd))
            );

            return t;
        }

        public string Name { get; set; }
        public Activity From { get; set; }
        public Activity To { get; set; }
        public string Classifier { get; set; }
        /// <summary>
        /// Starting as empty lists lets Create append and lets Equals and GetHashCode iterate
        /// without null checks. Assigning null through the setter would make SequenceEqual or the
        /// foreach loops throw.
        /// </summary>
        public List<Condition> Conditions { get; set; } = new List<Condition>();
        public List<Annotation> Annotations { get; set; } = new List<Annotation>();
        public List<Restriction> Restrictions { get; set; } = new List<Restriction>();
        public Trigger Trigger { get; set; }

        public string AllowConcatenationType { get; set; }
        public string RestrictConcatenationType { get; set; }
        public string ConditionsConcatenationType { get; set; }

        public bool IsFork { get; set; }
        public bool MergeViaSetState { get; set; }

        public bool DisableParentStateControl { get; set; }

        public string SubprocessId { get; set; }
        public string SubprocessName { get; set; }
        public string SubprocessStartupType { get; set; }
        public string SubprocessInOutDefinition { get; set; }
        public string SubprocessStartupParameterCopyStrategy { get; set; }
        public string SubprocessFinalizeParameterMergeStrategy { get; set; }
        public string SubprocessSpecifiedParameters { get; set; }
        public string UserComment { get; set; }

        /// <summary>
        /// This is reached only from the public Equals after the null and exact-type checks, so
        /// other is non-null here. Nested objects go through the static object.Equals, which treats
        /// two nulls as equal and a single null as unequal. SequenceEqual is order-sensitive:
        /// conditions [A, B] versus [B, A] compare unequal.
        /// </summary>
        private bool Equals(Transition other)
        {
            return Name == other.Name &&
                   Equals(From, other.From) &&
                   Equals(To, other.To) &&
                   Classifier == other.Classifier &&
                   Equals(Trigger, other.Trigger) &&

                   Conditions.SequenceEqual(other.Conditions) &&
                   Annotations.SequenceEqual(other.Annotations) &&
                   Restrictions.SequenceEqual((other.Restrictions)) &&

                   AllowConcatenationType == other.AllowConcatenationType &&
                   RestrictConcatenationType == other.RestrictConcatenationType &&
                   ConditionsConcatenationType == other.ConditionsConcatenationType &&
                   IsFork == other.IsFork &&
                   MergeViaSetState == other.MergeViaSetState &&
                   DisableParentStateControl == other.DisableParentStateControl &&

                   SubprocessId == other.SubprocessId &&
                   SubprocessName == other.SubprocessName &&
                   SubprocessStartupType == other.SubprocessStartupType &&
                   SubprocessInOutDefinition == other.SubprocessInOutDefinition &&
                   SubprocessStartupParameterCopyStrategy == other.SubprocessStartupParameterCopyStrategy &&
                   SubprocessFinalizeParameterMergeStrategy == other.SubprocessFinalizeParameterMergeStrategy &&
                   SubprocessSpecifiedParameters == other.SubprocessSpecifiedParameters &&
                   UserComment == other.UserComment;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact runtime-type match is required, so a subclass instance never equals a plain
            // Transition, even with identical properties.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((Transition)obj);
        }

        /// <summary>
        /// HashCode.Add maps null to a fixed value, so a null From, To or Trigger is fine. List
        /// elements are added one by one in order, matching SequenceEqual. Because every property
        /// is settable, changing one after the object is stored in a hash-based collection changes
        /// its hash, and it may no longer be found.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new System.HashCode();

            hash.Add(Name);
            hash.Add(From);
            hash.Add(To);
            hash.Add(Classifier);
            hash.Add(Trigger);
            foreach (var condition in Conditions) hash.Add(condition);
            foreach (var annotation in Annotations) hash.Add(annotation);
            foreach (var restriction in Restrictions) hash.Add(restriction);
            hash.Add(AllowConcatenationType);
            hash.Add(RestrictConcatenationType);
            hash.Add(ConditionsConcatenationType);
            hash.Add(IsFork);
            hash.Add(MergeViaSetState);
            hash.Add(DisableParentStateControl);

            hash.Add(SubprocessId);
            hash.Add(SubprocessName);
            hash.Add(SubprocessStartupType);
            hash.Add(SubprocessInOutDefinition);
            hash.Add(SubprocessStartupParameterCopyStrategy);
            hash.Add(SubprocessFinalizeParameterMergeStrategy);
            hash.Add(SubprocessSpecifiedParameters);
            hash.Add(UserComment);

            return hash.ToHashCode();            
        }
    }
}
