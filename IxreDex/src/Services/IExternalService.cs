/*
 * A contract for fetching a list of vault models asynchronously.
 */
using IxreDex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxreDex.Services
{
    public interface IExternalService
    {
        Task<List<VaultModel>> GetVaults();
    }
}
