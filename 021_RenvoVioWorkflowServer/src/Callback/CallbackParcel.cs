/*
 * Holds the data for one callback call: the process instance, the callback name, its parameter,
 * and an optional token and identity id. The Newtonsoft attributes fix the JSON property names in
 * lower camel case.
 */
using Newtonsoft.Json;
using RenvoVio.WorkflowServer.Model;

namespace RenvoVio.WorkflowServer.Callback
{
    public class CallbackParcel
    {
        /// <summary>
        /// token and identityId default to null, so callers that have neither can use the
        /// three-argument form.
        /// </summary>
        public CallbackParcel(WorkflowProcessInstance pi, string name, string parameter, string token = null, string identityId = null)
        {
            ProcessInstance = pi;
            Name = name;
            Parameter = parameter;
            Token = token;
            IdentityId = identityId;
        }
        
        [JsonProperty(PropertyName = "processInstance")]
        public WorkflowProcessInstance ProcessInstance { get; set; }

        [JsonProperty(PropertyName = "identityId")]
        public string IdentityId { get; set; }
        
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "parameter")]
        public string Parameter { get; set; }
        
        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }
    }
}
