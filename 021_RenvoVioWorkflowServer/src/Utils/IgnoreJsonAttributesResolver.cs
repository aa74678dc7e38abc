/*
 * Serializes every property under its member name, clearing the ignore flag and any per-property
 * converter, so attributes that rename, skip or convert properties no longer apply.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace RenvoVio.WorkflowServer.Utils
{
    class IgnoreJsonAttributesResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(System.Type type, MemberSerialization memberSerialization)
        {
            var list = base.CreateProperties(type, memberSerialization);
            foreach (var prop in list)
            {
                prop.Ignored = false;
                prop.Converter = null;
                prop.PropertyName = prop.UnderlyingName;
            }
            return list;
        }
    }
}
