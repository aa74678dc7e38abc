namespace RenvoVio.Workflow.Core.License
{
    /// <summary>
    /// Represents a static class that provides access to the compile time.
    /// </summary>
    public static class TimeHelper
    {
        /// <summary>
        /// Represents the ticks of the compile time of the program.
        /// </summary>
        public const long CompileTime = 639220617707278280;
    }
}
