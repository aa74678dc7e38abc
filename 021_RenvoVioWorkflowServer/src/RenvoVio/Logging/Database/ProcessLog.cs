/*
 * Row shape for a stored process log entry, serialized with Json.NET. Properties and Exception are
 * hidden and replaced by raw-JSON counterparts, so their text is embedded as JSON rather than as
 * an escaped string.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenvoVio.Logging.Database
{
    public class ProcessLog
    {
        /// <summary>
        /// Each new instance gets a fresh Guid unless a caller overwrites it.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ProcessId { get; set; }
        public string SchemeCode { get; set; }
        public DateTime Timestamp { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Message { get; set; }
        [JsonIgnore]
        public string Properties { get; set; }

        /// <summary>
        /// Null or empty text yields null, which NullValueHandling.Ignore drops from the output.
        /// Any other text is written verbatim, so it must already be valid JSON or the resulting
        /// document is malformed; ExceptionRaw follows the same rule.
        /// </summary>
        [JsonProperty(PropertyName = "Properties", NullValueHandling = NullValueHandling.Ignore)]
        public JRaw PropertiesRaw
        {
            get
            {
                if (!String.IsNullOrEmpty(this.Properties))
                {
                    return new JRaw(this.Properties);
                }
                return null;
            }
        }

        [JsonIgnore]
        public string Exception { get; set; }

        [JsonProperty(PropertyName = "Exception", NullValueHandling = NullValueHandling.Ignore)]
        public JRaw ExceptionRaw
        {
            get
            {
                if (!String.IsNullOrEmpty(this.Exception))
                {
                    return new JRaw(this.Exception);
                }
                return null;
            }
        }
        
        public string TenantId { get; set; }
    }
}
