/*
 * Shared constant naming the client method that receives process-change notifications.
 */
namespace RenvoVio.Workflow.RealTimeTrackingPlugin
{
    public static class NotifyMethods
    {
        public const string ProcessChanged = "ProcessChanged";
    }
}
