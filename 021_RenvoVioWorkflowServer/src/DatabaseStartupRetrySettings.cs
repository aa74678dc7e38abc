/*
 * Settings for retrying the database at startup: on by default, 10 retries, delay 5000.
 */
namespace RenvoVio.WorkflowServer
{
    public class DatabaseStartupRetrySettings
    {
        public bool Enabled { get; set; } = true;
        public int Retries { get; set; } = 10;
        public int RetryDelay { get; set; } = 5000;
    }
}
