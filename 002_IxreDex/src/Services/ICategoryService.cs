using Microsoft.Office.Interop.Outlook;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxreDex.Services
{
	public interface ICategoryService
	{
		Task<bool> SetMFilesCategoryAsync(MailItem mailItem, string vaultName);
		Task<bool> SetMFilesAttachmentsCategoryAsync(MailItem mailItem, string vaultName);
		Task<bool> RemoveMFilesCategoryAsync(MailItem mailItem, string vaultName);
		List<string> GetMFilesCategories(MailItem mailItem);
		/// <summary>
		/// Sets the category of the target mail item from the source mail item.
		/// </summary>
		Task SyncMFilesCategoriesAsync(MailItem sourceMailItem, MailItem targetMailItem);
	}
}
