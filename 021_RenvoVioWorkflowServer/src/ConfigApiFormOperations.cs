/*
 * Lower-case operation name constants: manager start and stop, setting and access type changes,
 * reset to original, and customization update.
 */
namespace RenvoVio.WorkflowServer
{
    public static class ConfigApiFormOperations
    {
        public const string ManagerStart = "managerstart";
        public const string ManagerStop = "managerstop";
        public const string ChangeSetting = "changesetting";
        public const string ChangeAccessType = "changeaccesstype";
        public const string ResetToOriginal = "resettooriginal";
        public const string UpdateCustomization = "updatecustomization";
    }
}
