/*
 * Service names the mediator switches on; the match against the given name is case-sensitive.
 */
namespace RenvoVio.WorkflowServer.Integration
{
    public static class OnlineServices
    {
        public const string GoogleSheets = "googlesheets";
        public const string MsOffice = "msoffice";
        
        public const string Excel = "excel";
        public const string Elastic = "elasticcloud";
    }
}
