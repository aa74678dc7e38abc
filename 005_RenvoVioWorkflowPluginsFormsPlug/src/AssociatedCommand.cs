/*
 * Names one command linked to a form, with a save strategy that both the Newtonsoft and
 * System.Text.Json converters write as a string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using System.Runtime.CompilerServices;
using RenvoVio.Workflow.Core.Designer;

namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
	public class AssociatedCommand
	{
		public required string CommandName { get; init; }
        
        [JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<SaveStrategy>))]
        public SaveStrategy SaveStrategy { get; init; }
	}
}
