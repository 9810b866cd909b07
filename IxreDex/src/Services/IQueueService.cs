using System.Threading.Tasks;

namespace IxreDex.Services
{
    /// <summary>
    /// Retries queued filings.
    /// </summary>
    public interface IQueueService
    {
        /// <summary>
        /// Process queue of items to be filed.
        /// </summary>
        Task ProcessAsync();
        void BackupIfNecessary();
    }
}
