/*
 * Lower-case suboperation names that ProcessOperationAsync matches after lowering the form value,
 * so each constant must stay lower-case.
 */
namespace RenvoVio.WorkflowServer.Integration
{
    public static class OnlineServiceIntegrationOperations
    {
        public const string Create = "create";
        public const string LoadAdditionalData = "loadadditionaldata";

        public const string DownloadData = "downloaddata";
        public const string GetMoreInfo = "getmoreinfo";
        public const string Delete = "delete";
        public const string ChangeActive = "changeactive";
    }
}
