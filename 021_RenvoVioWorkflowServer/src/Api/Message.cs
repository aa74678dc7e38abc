/*
 * Holds a user-facing message made of a title, a set of detail lines and named groups of tooltips.
 * It renders them as plain text for Result's Details and for ToString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace RenvoVio.WorkflowServer.Api
{
    internal class Message(
        string title,
        IEnumerable<string> details = null,
        IDictionary<string, HashSet<string>> tooltips = null)
    {
        /// <summary>
        /// The caller's dictionary is copied into a new one, so keys added to it later are not seen
        /// here. The HashSet values are still the same objects.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _tooltips = tooltips == null
            ? new Dictionary<string, HashSet<string>>()
            : new Dictionary<string, HashSet<string>>(tooltips);

        public string Title { get; } = title;
        /// <summary>
        /// ToHashSet drops duplicates, so the details ["a", "a", "b"] keep two entries.
        /// </summary>
        public HashSet<string> Details { get; } = details?.ToHashSet() ?? new HashSet<string>();
        public IReadOnlyDictionary<string, HashSet<string>> Tooltips => _tooltips;

        public string GetDetailsString()
        {
            var sb = new StringBuilder();
            foreach (var detail in Details) sb.AppendLine(detail);
            // Each tooltip group is written after a blank line: first its key, then its set as an
            // indented JSON array.
            foreach (var (key, value) in Tooltips)
            {
                sb.AppendLine();
                sb.AppendLine(key);
                sb.AppendLine(JsonConvert.SerializeObject(value, Formatting.Indented));
            }

            return sb.ToString();
        }

        public override string ToString()
        {
            return Title + Environment.NewLine + GetDetailsString();
        }
    }
}
