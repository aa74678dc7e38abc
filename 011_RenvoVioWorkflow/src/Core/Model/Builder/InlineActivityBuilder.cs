/*
 * Fluent builder that edits the activity returned by GetCurrent: it sets the scheme code, stores
 * input and output parameter mappings as JSON strings, maintains a free-text user comment, exposes
 * the activity itself and sets designer coordinates. Each method returns the builder so calls
 * chain. Each change goes straight into whatever activity GetCurrent yields at the moment of the
 * call, so the order of calls decides the final state.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Execution;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    internal class InlineActivityBuilder : BaseActivityBuilder, IInlineActivityBuilder
    {
        public InlineActivityBuilder(IProcessDefinitionBuilder builder) : base(builder)
        {
        }

        public IInlineActivityBuilder Scheme(string schemeCode)
        {
            var activity = GetCurrent();
            activity.SchemeCode = schemeCode;
            return this;
        }

        public IInlineActivityBuilder SetInputParameters(IEnumerable<ParameterMapping> parameterMappings)
        {
            // Materializes the sequence and delegates to the params overload, so validation and
            // serialization live in one place.
            return SetInputParameters(parameterMappings.ToArray());
        }

        public IInlineActivityBuilder SetInputParameters(params ParameterMapping[] parameterMappings)
        {
            // The check runs before anything is written, so a rejected call leaves the previously
            // stored mappings untouched.
            if (parameterMappings.Any(mapping => mapping.Purpose == ParameterPurpose.System))
            {
                throw new System.InvalidOperationException("It is not allowed to set System purpose for parameters.");
            }

            var activity = GetCurrent();
            if (activity.Annotations == null)
            {
                activity.Annotations = new List<Annotation>();
            }

            // The whole array is serialized into one JSON string, replacing any earlier value
            // rather than merging; an empty call stores "[]".
            GetCurrent().InlineInputParameters = JsonConvert.SerializeObject(parameterMappings);
            return this;
        }

        public IInlineActivityBuilder SetOutputParameters(IEnumerable<ParameterMapping> parameterMappings)
        {
            // Same delegation as the input overload: the sequence becomes an array and the params
            // overload does the work.
            return SetOutputParameters(parameterMappings.ToArray());
        }

        public IInlineActivityBuilder SetOutputParameters(params ParameterMapping[] parameterMappings)
        {
            if (parameterMappings.Any(mapping => mapping.Purpose == ParameterPurpose.System))
            {
                throw new System.InvalidOperationException("It is not allowed to set System purpose for parameters.");
            }

            var activity = GetCurrent();
            if (activity.Annotations == null)
            {
                activity.Annotations = new List<Annotation>();
            }

            // Output mappings follow the same rules as inputs: System purpose rejected first, then
            // the JSON string replaces the old value.
            GetCurrent().InlineOutputParameters = JsonConvert.SerializeObject(parameterMappings);
            return this;
        }

        /// <summary>
        /// Overwrites any existing comment, unlike AppendCommentary.
        /// </summary>
        public IInlineActivityBuilder CreateCommentary(string comment)
        {
            var activity = GetCurrent();
            activity.UserComment = comment;
            return this;
        }

        public IInlineActivityBuilder AppendCommentary(string comment)
        {
            var activity = GetCurrent();
            // The separator is decided before the null-to-empty step: existing "a" plus "b" gives
            // "a\nb", while a null or empty existing comment plus "b" gives just "b" with no
            // leading newline.
            var hasComment = !string.IsNullOrEmpty(activity.UserComment);
            activity.UserComment ??= string.Empty;

            if (hasComment)
            {
                activity.UserComment += "\n";
            }

            activity.UserComment += comment;
            return this;
        }

        public IInlineActivityBuilder DeleteCommentary()
        {
            var activity = GetCurrent();
            activity.UserComment = null;
            return this;
        }

        /// <summary>
        /// Hands out the same activity object the builder edits, so later chained calls remain
        /// visible through this reference.
        /// </summary>
        public IInlineActivityBuilder Ref(out ActivityDefinition activityDefinition)
        {
            var activity = GetCurrent();
            activityDefinition = activity;
            return this;
        }

        public IInlineActivityBuilder SetX(int? x)
        {
            var activity = GetCurrent();
            // Coordinates are kept as strings: 120 becomes "120", and null clears the value.
            activity.DesignerSettings.X = x.HasValue ? x.ToString() : null;
            return this;
        }

        public IInlineActivityBuilder SetY(int? y)
        {
            var activity = GetCurrent();
            activity.DesignerSettings.Y = y.HasValue ? y.ToString() : null;
            return this;
        }
    }
}
