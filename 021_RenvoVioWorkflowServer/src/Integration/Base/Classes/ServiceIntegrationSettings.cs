/*
 * Holds one integration's settings and turns JSON text into settings or other types. The date
 * range, scheme parameters and flags are plain properties. The three ShouldSerialize properties
 * are constant false and are themselves left out of JSON by JsonIgnore.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RenvoVio.WorkflowServer.Integration.Base.Classes
{
    public class ServiceIntegrationSettings
    {
        public string Name { get; set; }

        [JsonIgnore]
        public bool ShouldSerializeName { get { return false; } }

        public string? ServiceName { get; set; }

        [JsonIgnore]
        public bool ShouldSerializeServiceName { get { return false; } }

        public List<string> SchemeCodes { get; set; }

        [JsonIgnore]
        public bool ShouldSerializeSchemeCodes { get { return false; } }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public List<string> SchemeParameters { get; set; }

        public bool IsOnlineService { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// Any deserialization failure, such as malformed JSON, becomes one generic exception, so
        /// the original error detail is not passed on.
        /// </summary>
        public static T ParseFromJson<T>(string jsonData)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(jsonData);
            }
            catch (Exception)
            {
                throw new Exception("Received content is invalid");
            }
        }
    }
}
