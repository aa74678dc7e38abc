/*
 * Defaults for cache lifetime (60 * 1000), a retry count and a retry delay.
 */
namespace RenvoVio.WorkflowServer
{
    public class CacheSettings
    {
        public int Lifetime { get; set; } = 60 * 1000;
        public int Retries { get; set; } = 5;
        public int RetryDelay { get; set; } = 100;
    }
}
