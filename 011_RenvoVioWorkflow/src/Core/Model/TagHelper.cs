using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Builder;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.Core.Model
{
    public static class TagHelper
    {
        private const string DefaultSeparator = ",";

        /// <summary>
        /// Method to serialize tags to a format that is safe to form of a string and convert back to a List
        /// </summary>
        /// <param name="tags"></param>
        /// <returns>String representation of tags</returns>
        public static string ToTagStringForDatabase(List<string> tags)
        {
            // Throws on a null list and returns null for an empty one. A list of only blank tags
            // still gives "[]".
            return !tags.Any() ? null : JsonConvert.SerializeObject(PrepareTagsList(tags));
        }

        /// <summary>
        /// Method to serialize tags to a string separated by commas for in-memory use
        /// </summary>
        /// <param name="tags"></param>
        /// <returns>String representation of tags</returns>
        public static string ToTagString(List<string> tags)
        {
            // Blank tags are removed first, so the result never has empty entries; an empty list
            // gives an empty string.
            return string.Join(DefaultSeparator, PrepareTagsList(tags));
        }

        /// <summary>
        /// Method that prepares tags: trim, remove empty tags
        /// </summary>
        /// <param name="tags"></param>
        /// <returns>List of tags prepared for serialization</returns>
        public static List<string> PrepareTagsList(List<string> tags)
        {
            return tags.Select(t => t.Trim()).Where(t => !string.IsNullOrEmpty(t)).Distinct().OrderBy(t => t).ToList();
        }

        /// <summary>
        /// Converts a string to a list of tags
        /// </summary>
        /// <param name="value"></param>
        /// <returns>List of tags</returns>
        public static List<string> FromTagStringForDatabase(string value)
        {
            return !string.IsNullOrEmpty(value)
                ? JsonConvert.DeserializeObject<List<string>>(value)
                : new List<string>();
        }

        /// <summary>
        /// Converts a string with comma separated tags to a list of tags
        /// </summary>
        /// <param name="value"></param>
        /// <returns>List of tags</returns>
        public static List<string> FromTagString(string value)
        {
            // Does not trim, drop empty entries or remove duplicates; "a,,b" gives three entries,
            // one of them empty.
            return !string.IsNullOrEmpty(value)
                ? value.Split(DefaultSeparator.ToCharArray()).ToList()
                : new List<string>();
        }

        /// <summary>
        /// Replaces tags in the scheme with the passed tags. Saves the rest of the properties of the scheme.
        /// </summary>
        /// <param name="workflowBuilder"></param>
        /// <param name="schemeText">Scheme with tags.</param>
        /// <param name="tags">List of tags to include to the scheme.</param>
        /// <returns></returns>
        public static string ReplaceTagsInScheme(this IWorkflowBuilder workflowBuilder, string schemeText, IEnumerable<string> tags)
        {
            var schemeDef = workflowBuilder.Parse(schemeText, SchemeParsingType.Strict);
            schemeDef.Tags = tags.ToList();
            var updatedScheme = schemeDef.Serialize();

            return updatedScheme;
        }
    }
}
