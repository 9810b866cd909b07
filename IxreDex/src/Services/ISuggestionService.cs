/*
 * A contract for setting, getting and searching a filing suggestion for an Outlook mail item in a
 * vault. Each call takes an optional default email class id, and only the get call accepts a
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using IxreDex.Dto;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace IxreDex.Services
{
	public interface ISuggestionService
	{
		Task SetSuggestionAsync(string vaultId, Outlook.MailItem mailItem, int? defaultEmailClass);

		Task<FilingObjectDto> GetSuggestionAsync(string vaultId, Outlook.MailItem mailItem, int? defaultEmailClass, CancellationToken cancellationToken);

		Task<FilingObjectDto> SearchSuggestion(string vaultId, Outlook.MailItem mailItem, int? defaultEmailClass);
	}
}
