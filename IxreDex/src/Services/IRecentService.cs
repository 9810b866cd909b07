/*
 * A contract for a per-vault list of recent filing objects. The whole list can be read, or one
 * entry looked up by object type and id; both reads are cancellable. A separate member updates the
 * list with a filing object.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxreDex.Dto;

namespace IxreDex.Services
{
	public interface IRecentService
	{
		Task<List<FilingObjectDto>> GetRecentListAsync(string vaultId, CancellationToken cancellationToken);

		Task<FilingObjectDto> GetRecentByIdAsync(string vaultId, int objectTypeId, int id, CancellationToken cancellationToken);

		void UpdateRecentListAsync(string vaultId, FilingObjectDto filingObject);
	}
}
