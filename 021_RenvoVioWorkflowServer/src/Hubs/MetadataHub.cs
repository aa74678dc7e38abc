/*
 * Empty SignalR hub that only fixes its route and two client method names as constants.
 */
using Microsoft.AspNetCore.SignalR;

namespace RenvoVio.WorkflowServer.Hubs
{
    public class MetadataHub: Hub
    {
        public const string UpdateMetadataName = "UpdateMetadata";
        public const string UpdateCodeActionErrorsName = "UpdateCodeActionErrors";
        public const string SignalRUrl = "/metadata-hub";
    }
}
