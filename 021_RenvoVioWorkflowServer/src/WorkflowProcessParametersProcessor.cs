using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.WorkflowServer
{
    /// <summary>
    /// Writes the process parameters a callback server returned into the process instance.
    /// Parameters the scheme declares take their declared type; the others (implicit ones) are
    /// stored as the server settings ImplicitParametersParsingType and
    /// ImplicitParametersFromCallbackServerPersistenceBehavior say.
    /// </summary>
    public static class WorkflowProcessParametersProcessor
    {
        public static void SetNewProcessParameters(ProcessInstance processInstance, Dictionary<string, JToken> parameters, ServerSettings serverSettings)
        {
            if (parameters == null)
            {
                return;
            }

            foreach (var (name, value) in parameters)
            {
                var definition = processInstance.ProcessScheme?.FindParameterDefinition(name);
                if (definition != null)
                {
                    processInstance.SetParameter(name, value == null || value.Type == JTokenType.Null ? null : value.ToObject(definition.Type), definition.Purpose);
                    continue;
                }

                var purpose = serverSettings.ImplicitParametersFromCallbackServerPersistenceBehavior switch
                {
                    ImplicitParametersFromCallbackServerPersistenceBehavior.SetPersistent => ParameterPurpose.Persistence,
                    ImplicitParametersFromCallbackServerPersistenceBehavior.SetTemporary => ParameterPurpose.Temporary,
                    // CheckPersistParameter: a parameter the process already holds keeps its purpose.
                    _ => processInstance.IsParameterExisting(name) ? processInstance.GetParameter(name).Purpose : ParameterPurpose.Temporary
                };

                if (serverSettings.ImplicitParametersParsingType == ImplicitParametersParsingType.Legacy)
                {
                    // Legacy: scalars as their plain value, objects and arrays as their JSON text.
                    processInstance.SetParameter(name, value is JValue jValue ? jValue.Value : value?.ToString(Formatting.None), purpose);
                }
                else
                {
                    processInstance.SetImplicitSerializedParameter(name, value?.ToString(Formatting.None), purpose);
                }
            }
        }
    }
}
