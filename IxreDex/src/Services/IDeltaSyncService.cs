using System.Threading.Tasks;

namespace IxreDex.Services
{
    /// <summary>
    /// Syncs vault-side changes such as deletions back to mail.
    /// </summary>
    public interface IDeltaSyncService
    {
        /// <summary>
        /// Performs a delta search.
        /// </summary>
        Task DeltaSearchVaults();
    }
}
